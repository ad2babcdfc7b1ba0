/*
 * Declares what a concrete protocol must supply: open a session for a device, then list
 * directories and put, delete or fetch files. Each of those file and directory calls names its
 * session by a string identifier.
 */
using RegistrationManager;
using LoggingFacilities;

namespace CompactFrameworkTransportManager {
	internal abstract class SellelinProtocol {
		/////////////////////////////////////////////////////////////////////////
		public 
		SellelinProtocol() {}

		~SellelinProtocol() {}
        public abstract SellelinSession GetSession(string aDevice);
		public abstract SellelinDirectory GetDirectory(string aSession, string aName, string aPath);
		public abstract void PutFile(string aSession, string aDirectory, string aFile);
		public abstract void DeleteFile(string aSession, string aDirectory, string aFile);
		public abstract void GetFile(string aSession, string aDirectory, string aName, string localInbox);
	}
} // namespace 
