/*
 * Carries the result of FileSecurityAgent's file classification: the security type, the selection
 * method, and, depending on the type, either the SHA-256 hash for Others or the DpApiValue bytes
 * for UserConsent. WriteSecurityInfoToRegistry stores all of these.
 */
namespace ThinkKBDAddin.Entry.Agents
{
    public class SecurityInfo
    {
        private SecurtityType _type;
        private string _signatureName;
        private byte[] _SHA256HashValue;
        private byte[] _dpApiValue;
        private SelectApplicationMethod _selectApplicationMethod;

        public SecurtityType Type
        {
            get
            {
                return _type;
            }

            set
            {
                _type = value;
            }
        }
        public string SignatureName
        {
            get
            {
                return _signatureName;
            }

            set
            {
                _signatureName = value;
            }
        }
        /// <summary>
        /// The getter returns the stored array itself, not a copy, so a caller changing its bytes
        /// changes this object too. FileSecurityAgent fills it only for the Others type.
        /// </summary>
        public byte[] SHA256HashValue
        {
            get
            {
                return _SHA256HashValue;
            }

            set
            {
                _SHA256HashValue = value;
            }
        }
        public byte[] DpApiValue
        {
            get
            {
                return _dpApiValue;
            }

            set
            {
                _dpApiValue = value;
            }
        }
        public SelectApplicationMethod SelectApplicationMethod
        {
            get
            {
                return _selectApplicationMethod;
            }

            set
            {
                _selectApplicationMethod = value;
            }
        }
    }
}
