using System;

namespace DraleLin
{
    /// <summary>
    /// Class containg information about arguments for the SyncCompleted event
    /// </summary>
    public class DNSBLSyncCompletedEventArgs : EventArgs
    {
        #region Variables
        
        /// <summary>
        /// Set once by the constructor; handlers can still change it through the public setter.
        /// </summary>
        private bool completed;
        
        #endregion Variables

        #region Properties
        
        /// <summary>
        /// Property to define if the sync completed properly or had some error
        /// </summary>
        public bool Completed
        {
            get{return completed;}
            set{completed = value;}
        }        
        #endregion Properties

        #region Constructors
        
        /// <summary>
        /// Constructor of the DNSBLSyncCompletedEventArgs class
        /// </summary>
        public DNSBLSyncCompletedEventArgs(bool completed)
        {
            this.completed = completed;
        }        
        #endregion Constructors
    }
}
