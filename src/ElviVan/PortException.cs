/*
 * Exception type for port failures that also carries a port-in-use flag and an error code; the
 * flag is false unless the two-argument constructor sets it.
 */
namespace MivaDex.ElviVan {
    public class PortException : System.ApplicationException {
        private bool isPortInUseFailure;
        public bool IsPortInUseFailure {
            get { return isPortInUseFailure; }
            set { isPortInUseFailure = value; }
        }

        public int ErrorCode {
            get { return errorCode; }
            set { errorCode = value; }
        }
        /// <summary>
        /// Starts as StarResultCode.ErrorFailed, and neither constructor changes it, so only the
        /// setter gives it another value.
        /// </summary>
        private int errorCode = StarResultCode.ErrorFailed;
        public PortException(string message) : base(message) {
            IsPortInUseFailure = false;
        }
        public PortException(bool _isPortInUseFailure, string message) : base(message) {
            IsPortInUseFailure = _isPortInUseFailure;
        }
    }
}
