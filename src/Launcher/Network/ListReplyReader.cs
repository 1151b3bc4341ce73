using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Launcher.Network
{
    /// <summary>
    /// class to serialize reply
    /// </summary>
    public class ListReplyReader<T>
    {
        public string Code { get; set; }
        /// <summary>
        /// List stays null for error readers, so it should only be read when Code is a success
        /// code.
        /// </summary>
        public List<T> List { get; protected set; }

        /// <summary>
        /// Constructor
        /// </summary>
        protected ListReplyReader()
        {
            Code = string.Empty;
            List = null;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected ListReplyReader(string pError) : this()
        {            
            Code = pError;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected ListReplyReader(List<T> pList) : this()
        {
            // A null list leaves List null, the same as in an error reader.
            if (pList != null)
            {
                List = pList;
            }
        }

        /// <summary>
        /// Set Reply only with error code
        /// </summary>
        /// <param name="pError"></param>
        /// <returns></returns>
        public static ListReplyReader<T> FromErrorCode(string pError)
        {
            return new ListReplyReader<T>(pError);
        }

        /// <summary>
        /// Create ListReplyReader from json string
        /// </summary>
        /// <param name="pContent"></param>
        /// <returns></returns>
        public static ListReplyReader<T> FromString(string pContent)
        {
            // Expects a bare JSON array. A JSON null body yields a null reader, not an empty one.
            List<T> lList = new JavaScriptSerializer().Deserialize<List<T>>(pContent);
            if (lList != null)
            {
                return new ListReplyReader<T>(lList);
            }
            return null;
        }

        /// <summary>
        /// Create ListReplyReader from json string with paginated object with item named pListName
        /// </summary>
        /// <param name="pContent"></param>
        /// <returns></returns>
        public static ListReplyReader<T> FromStringPaginatedObject(string pContent, string pListName)
        {            
            // Returns null for a JSON null body. A body without the pListName member throws
            // KeyNotFoundException.
            Dictionary<string, object> lList = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(pContent);
            if (lList != null)
            {
                // JavaScriptSerializer leaves nested values as untyped dictionaries and lists. The
                // member is therefore serialized back to JSON and deserialized again as List<T>.
                string lValues = new JavaScriptSerializer().Serialize(lList[pListName]);
                List<T> internalList= new JavaScriptSerializer().Deserialize<List<T>>(lValues);
                return new ListReplyReader<T>(internalList);
            }
            return null;
        }
    }
}
