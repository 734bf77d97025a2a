using System;

namespace DraleLin
{
    /// <summary>
    /// Class containg information about arguments for the InitCompleted event
    /// </summary>
    public class DNSBLInitCompletedEventArgs : EventArgs
    {
        #region Variables
        
        /// <summary>
        /// Set once by the constructor; handlers can still change it through the public setter.
        /// </summary>
        private bool completed;
        
        #endregion Variables

        #region Properties
        
        /// <summary>
        /// Property to define if the init completed properly or had some error
        /// </summary>
        public bool Completed
        {
            get{return completed;}
            set{completed = value;}
        }        
        #endregion Properties

        #region Constructors
        
        /// <summary>
        /// Constructor of the DNSBLInitCompletedEventArgs class
        /// </summary>
        public DNSBLInitCompletedEventArgs(bool completed)
        {
            this.completed = completed;
        }        
        #endregion Constructors
    }
}
