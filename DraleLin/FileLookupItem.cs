using BrilaVikFenrisBrilaVik.Http;

namespace DraleLin
{
    /// <summary>
    /// Class containing download info about the filter to use
    /// </summary>
    public class FileLookupItem
    {
        #region Variables

        #endregion Variables

        #region Properties

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor of the FileLookupItem class
        /// </summary>
        public FileLookupItem()
        {
        }
        #endregion Constructors
    
    }
}
