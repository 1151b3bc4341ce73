/*
 * Parses JSON text into a tree of JSONNode objects and writes the tree back as text. Parse walks
 * the text once, with a shared index passed by ref, and ParseValue recurses into objects and
 * arrays. Syntax errors are raised as FormatException and turned into a null result. Lookups
 * favour null and empty over exceptions: a string key on anything but an object gives null, and
 * Value on an object or array gives empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Quarevo.Tools
{
    //
    // JSON tree: objects (JSONClass), arrays (JSONArray) and values (JSONData, numbers and
    // booleans kept as their text; null is a missing node)
    //

    public abstract class JSONNode
    {
        /// <summary>
        /// Non-objects have no keys. Because a miss returns null, a chain such as n["a"]["b"]
        /// throws when "a" is missing.
        /// </summary>
        public virtual JSONNode this[string pKey]
        {
            get { return null; }
        }

        public virtual string Value
        {
            get { return string.Empty; }
        }

        public JSONClass AsObject
        {
            get { return this as JSONClass; }
        }
    }

    public class JSONData : JSONNode
    {
        private readonly string mValue;

        public JSONData(string pValue)
        {
            // Null becomes empty, so Value never returns null.
            mValue = pValue ?? string.Empty;
        }

        public override string Value
        {
            get { return mValue; }
        }

        public override string ToString()
        {
            // Every value is quoted, so a parsed 5 or true is written back as "5" or "true".
            return JSON.Quote(mValue);
        }
    }

    public class JSONClass : JSONNode
    {
        private readonly Dictionary<string, JSONNode> mNodes = new Dictionary<string, JSONNode>();

        public void Add(string pKey, JSONNode pNode)
        {
            // Assigns rather than adds, so a duplicate key keeps its last value, and a null node
            // is stored and later written back as null.
            mNodes[pKey] = pNode;
        }

        public override JSONNode this[string pKey]
        {
            get
            {
                JSONNode lNode;
                return mNodes.TryGetValue(pKey, out lNode) ? lNode : null;
            }
        }

        public override string ToString()
        {
            return "{" + string.Join(",", mNodes.Select(lPair => JSON.Quote(lPair.Key) + ":" + JSON.Write(lPair.Value))) + "}";
        }
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> mNodes = new List<JSONNode>();

        public void Add(JSONNode pNode)
        {
            mNodes.Add(pNode);
        }

        /// <summary>
        /// Unlike the string indexer of JSONClass, an index outside 0 to Count - 1 throws.
        /// </summary>
        public JSONNode this[int pIndex]
        {
            get { return mNodes[pIndex]; }
        }

        public int Count
        {
            get { return mNodes.Count; }
        }

        public override string ToString()
        {
            return "[" + string.Join(",", mNodes.Select(JSON.Write)) + "]";
        }
    }

    public static class JSON
    {
        // Parses a JSON text; null when it is not valid JSON
        public static JSONNode Parse(string pText)
        {
            if (pText == null)
                return null;

            try
            {
                int lIndex = 0;
                JSONNode lNode = ParseValue(pText, ref lIndex);
                SkipSpaces(pText, ref lIndex);
                // Trailing text makes the whole input invalid: "{} x" stops at index 2, skips the
                // space to 3, and 3 is not the length 4, so the result is null. The text "null"
                // also returns null, just as invalid input does.
                return lIndex == pText.Length ? lNode : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        internal static string Write(JSONNode pNode)
        {
            // A null node, which comes from JSON null, is written as the literal null.
            return pNode == null ? "null" : pNode.ToString();
        }

        internal static string Quote(string pValue)
        {
            StringBuilder lBuilder = new StringBuilder("\"");
            foreach (char lChar in pValue)
            {
                switch (lChar)
                {
                    case '"': lBuilder.Append("\\\""); break;
                    case '\\': lBuilder.Append("\\\\"); break;
                    case '\n': lBuilder.Append("\\n"); break;
                    case '\r': lBuilder.Append("\\r"); break;
                    case '\t': lBuilder.Append("\\t"); break;
                    default:
                        if (lChar < ' ')
                            lBuilder.Append("\\u").Append(((int)lChar).ToString("x4"));
                        else
                            lBuilder.Append(lChar);
                        break;
                }
            }
            return lBuilder.Append('"').ToString();
        }

        private static void SkipSpaces(string pText, ref int pIndex)
        {
            while (pIndex < pText.Length && char.IsWhiteSpace(pText[pIndex]))
                pIndex++;
        }

        private static void Expect(string pText, ref int pIndex, char pChar)
        {
            SkipSpaces(pText, ref pIndex);
            if (pIndex >= pText.Length || pText[pIndex] != pChar)
                throw new FormatException("'" + pChar + "' expected at " + pIndex);
            pIndex++;
        }

        private static JSONNode ParseValue(string pText, ref int pIndex)
        {
            SkipSpaces(pText, ref pIndex);
            if (pIndex >= pText.Length)
                throw new FormatException("Value expected at " + pIndex);

            char lChar = pText[pIndex];
            if (lChar == '{')
            {
                JSONClass lClass = new JSONClass();
                pIndex++;
                SkipSpaces(pText, ref pIndex);
                // The empty object is handled first, because the loop below requires a key.
                if (pIndex < pText.Length && pText[pIndex] == '}')
                {
                    pIndex++;
                    return lClass;
                }
                do
                {
                    SkipSpaces(pText, ref pIndex);
                    string lKey = ParseString(pText, ref pIndex);
                    Expect(pText, ref pIndex, ':');
                    lClass.Add(lKey, ParseValue(pText, ref pIndex));
                    SkipSpaces(pText, ref pIndex);
                }
                while (pIndex++ < pText.Length && pText[pIndex - 1] == ',');
                // The index is one past the length when the text ran out, which is reported as a
                // missing '}'.
                if (pIndex > pText.Length || pText[pIndex - 1] != '}')
                    throw new FormatException("'}' expected at " + pIndex);
                return lClass;
            }
            if (lChar == '[')
            {
                JSONArray lArray = new JSONArray();
                pIndex++;
                SkipSpaces(pText, ref pIndex);
                if (pIndex < pText.Length && pText[pIndex] == ']')
                {
                    pIndex++;
                    return lArray;
                }
                do
                {
                    // An element can be null, from JSON null, so the array keeps null entries.
                    lArray.Add(ParseValue(pText, ref pIndex));
                    SkipSpaces(pText, ref pIndex);
                }
                while (pIndex++ < pText.Length && pText[pIndex - 1] == ',');
                if (pIndex > pText.Length || pText[pIndex - 1] != ']')
                    throw new FormatException("']' expected at " + pIndex);
                return lArray;
            }
            if (lChar == '"')
            {
                return new JSONData(ParseString(pText, ref pIndex));
            }

            // Number, true, false or null
            int lStart = pIndex;
            // Scans letters, digits, '+', '-' and '.'. A word that is empty, as when a '}' or ','
            // stands where a value should be, fails every test below and throws.
            while (pIndex < pText.Length && (char.IsLetterOrDigit(pText[pIndex]) || "+-.".IndexOf(pText[pIndex]) >= 0))
                pIndex++;
            string lWord = pText.Substring(lStart, pIndex - lStart);
            double lNumber;
            if (lWord == "null")
                return null;
            if (lWord == "true" || lWord == "false" || double.TryParse(lWord, NumberStyles.Float, CultureInfo.InvariantCulture, out lNumber))
                return new JSONData(lWord);
            throw new FormatException("Unexpected '" + lWord + "' at " + lStart);
        }

        private static string ParseString(string pText, ref int pIndex)
        {
            if (pIndex >= pText.Length || pText[pIndex] != '"')
                throw new FormatException("String expected at " + pIndex);

            StringBuilder lBuilder = new StringBuilder();
            pIndex++;
            while (pIndex < pText.Length && pText[pIndex] != '"')
            {
                char lChar = pText[pIndex++];
                if (lChar == '\\')
                {
                    if (pIndex >= pText.Length)
                        break;
                    char lEscape = pText[pIndex++];
                    switch (lEscape)
                    {
                        case 'n': lBuilder.Append('\n'); break;
                        case 'r': lBuilder.Append('\r'); break;
                        case 't': lBuilder.Append('\t'); break;
                        case 'b': lBuilder.Append('\b'); break;
                        case 'f': lBuilder.Append('\f'); break;
                        case 'u':
                            if (pIndex + 4 > pText.Length)
                                throw new FormatException("Bad escape at " + pIndex);
                            lBuilder.Append((char)int.Parse(pText.Substring(pIndex, 4), NumberStyles.HexNumber));
                            pIndex += 4;
                            break;
                        // Any other escaped character stands for itself, which covers \", \\ and
                        // \/.
                        default: lBuilder.Append(lEscape); break;
                    }
                }
                else
                {
                    lBuilder.Append(lChar);
                }
            }
            // Reached both when the closing quote is missing and when the text ends right after a
            // backslash.
            if (pIndex >= pText.Length)
                throw new FormatException("Unterminated string");
            pIndex++;
            return lBuilder.ToString();
        }
    }
}
