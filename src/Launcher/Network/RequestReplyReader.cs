/*
 * Wraps a server request reply as either an error code or the fields of a JSON object keyed by
 * short tags. All fields default to empty strings, and FromString returns null unless parsing
 * yields an object. Manifest serializes the fields back to JSON. Code has a public setter, so
 * callers can overwrite the status after parsing.
 */
using Quarevo.Tools;

namespace Launcher.Network {
    public class RequestReplyReader {

        public static RequestReplyReader FromErrorCode(string pError) {

            return new RequestReplyReader(pError);
        }

        public static RequestReplyReader FromString(string pContent) {

            JSONNode vNode = JSON.Parse(pContent);

            if (vNode != null && vNode.AsObject != null) {

                return new RequestReplyReader(vNode.AsObject);
            }

            return null;
        }

        public string Code {
            get;
            set;
        }

        public string File {
            get;
            protected set;
        }

        public string License {
            get;
            protected set;
        }

        public string Version {
            get;
            protected set;
        }

        public string ResFileName
        {
            get;
            protected set;
        }

        protected RequestReplyReader() {

            Code = string.Empty;
            File = string.Empty;
            License = string.Empty;
            Version = string.Empty;
            ResFileName = string.Empty;
        }

        protected RequestReplyReader(string pError) : this() {

            Code = pError;
        }

        protected RequestReplyReader(JSONClass pClass) : this() {

            if (pClass != null) {

                // Unlike the login reply, the status comes from the reply's own c field.
                Code = Utils.ValidateString(pClass[C_CODE_TAG]);
                File = Utils.ValidateString(pClass[C_FILE_TAG]);
                Version = Utils.ValidateString(pClass[C_VER_TAG]);
                License = Utils.ValidateString(pClass[C_LIC_TAG]);
                ResFileName = Utils.ValidateString(pClass[C_RESFILE_TAG]);
            }
        }

        /// <summary>
        /// Parsing and Manifest share these tags, so code, file, version and license survive a
        /// round trip.
        /// </summary>
        protected static string C_CODE_TAG = "c";
        protected static string C_FILE_TAG = "file";
        protected static string C_VER_TAG = "v";
        protected static string C_LIC_TAG = "lic";
        protected static string C_RESFILE_TAG = "r";

        /// <summary>
        /// ResFileName is not included in this JSON.
        /// </summary>
        public string Manifest
        {
            get
            {
                JSONClass vClass = new JSONClass();

                vClass.Add(C_CODE_TAG, new JSONData(Code));
                vClass.Add(C_FILE_TAG, new JSONData(File));
                vClass.Add(C_VER_TAG, new JSONData(Version));
                vClass.Add(C_LIC_TAG, new JSONData(License));

                return vClass.ToString();
            }
        }
    }
}
