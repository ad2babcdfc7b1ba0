/*
 * Holds a session string and a device string fixed at construction. The private parameterless
 * constructor leaves the two-argument one as the only way to build it.
 */
namespace CompactFrameworkTransportManager {
	internal class SellelinSession {
		private string _aSession;
		private string _aDevice;
		
		private SellelinSession() {}
		
		~SellelinSession() {}
		
		public
		SellelinSession(string aSession, string aDevice) {
			_aSession = aSession;
			_aDevice = aDevice;
		}
		
		public
		string Session() {
			return _aSession;
		}
		
		public
		string Device() {
			return _aDevice;
		}
	}
} // namespace 
