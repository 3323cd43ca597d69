/*
 * Holds where one service's files live: its executable name, folder and version, plus its
 * configuration, help and log folders. Fields are set once by the constructor and only read
 * afterwards. Only the service name is required, and ServiceInterface.getInfos builds one with
 * just that name when the service's registry entry or ImagePath is missing, leaving every other
 * field null.
 */
namespace SoldaRa
{
    class ServiceInfos
    {
        private string mServiceName;
        private string mExeFileName;
        private string mExeDir;
        private string mExeVersion;
        private string mConfigDir;
        private string mConfigFileName;
        private string mHelpDir;
        private string mLogDir;

        public string ServiceName { get {return mServiceName;} }
        public string ExeFileName { get {return mExeFileName;} }
        public string ExeDir { get {return mExeDir;} }
        public string ExeVersion { get {return mExeVersion;} }
        public string ConfigDir { get {return mConfigDir;} }
        public string ConfigFileName { get {return mConfigFileName;} }
        public string HelpDir { get {return mHelpDir;} }
        public string LogDir { get {return mLogDir;} }

        public ServiceInfos(string aServiceName, string aExeFileName = null, string aExeDir = null, string aExeVersion = null,
                       string aConfigDir = null, string aConfigFileName = null, string aHelpDir = null, string aLogDir = null)
        {
            mServiceName = aServiceName;
            mExeFileName = aExeFileName;
            mExeDir = aExeDir;
            mExeVersion = aExeVersion;
            mConfigDir = aConfigDir;
            mConfigFileName = aConfigFileName;
            mHelpDir = aHelpDir;
            mLogDir = aLogDir;
        }

        /// <summary>
        /// Joins all eight fields in constructor order, separated by commas, for console logging;
        /// null fields add nothing, because string concatenation treats null as empty.
        /// </summary>
        public string ToString()
        {
            return mServiceName + ", " + mExeFileName + ", " + mExeDir + ", " + mExeVersion + "," +
                          mConfigDir + ", " + mConfigFileName + ", " + mHelpDir + ", " + mLogDir;
        }
    }
}
