// Stand-in for the DSLCommon library: text, hash, XML attribute and enum description helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DSLCommon
{
    public static class Util
    {
        /// <summary>
        /// Configuration values are kept in clear text, so there is nothing to decode.
        /// </summary>
        public static string DecodeValue(string value)
        {
            return value;
        }

        /// <summary>
        /// Removes a leading byte order mark and every character that XML 1.0 does not allow.
        /// </summary>
        public static string removeInvalidCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = text[0] == '\uFEFF' ? 1 : 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    sb.Append(c).Append(text[++i]);
                }
                else if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string GetHashCodeFromString(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The attribute of the first element named node in the file, or null when absent.
        /// </summary>
        public static string getAttribute(string filePath, string node, string attribute)
        {
            Dictionary<string, string> values = getNodeAttributes(filePath, node, new List<string> { attribute });
            return values.ContainsKey(attribute) ? values[attribute] : null;
        }

        /// <summary>
        /// The requested attributes of the first element whose local name matches node (a prefix
        /// such as "cfdi:" is ignored); attribute names match without regard to case and missing
        /// ones are left out.
        /// </summary>
        public static Dictionary<string, string> getNodeAttributes(string filePath, string node, List<string> attributes)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string localName = node.Substring(node.IndexOf(':') + 1);
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(filePath, settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element || !reader.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    while (reader.MoveToNextAttribute())
                    {
                        foreach (string name in attributes)
                        {
                            if (reader.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase) && !result.ContainsKey(name))
                            {
                                result[name] = reader.Value;
                            }
                        }
                    }
                    break;
                }
            }
            return result;
        }

        public static string getDescription(ProcessType process)
        {
            return describe(process);
        }

        /// <summary>
        /// The [Description] text of an enum member, or its name when it has none.
        /// </summary>
        internal static string describe(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? null : (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes != null && attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }
}
