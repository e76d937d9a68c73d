// Stand-in for the Migrador library: reads the ism.bak file of a Lucene index.
//
// ism.bak is the description of a company's index, kept in its folder (<index path>/<guid>/ism.bak).
// The stand-in reads it as plain XML:
//
//   <ism>
//     <guid>0e4bbf93-3b5e-4ec5-aeeb-aa3fa86b75a5</guid>      the company the index belongs to
//     <members>                                              member tags of the company
//       <member tag="RFC">AAA010101AAA</member>
//       <member tag="Alias">prueba</member>
//     </members>
//   </ism>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Migrador.Helper
{
    public class ISMBakHelper
    {
        private readonly XElement _root;

        /// <summary>
        /// Loads the file; a missing or malformed file throws.
        /// </summary>
        public ISMBakHelper(string pathToIsmBak)
        {
            _root = XDocument.Load(pathToIsmBak).Root;
        }

        /// <summary>
        /// The member tags (tag -> value); a tag that appears twice keeps its first value.
        /// </summary>
        public Dictionary<string, string> getMemberTagsNode2()
        {
            Dictionary<string, string> tags = new Dictionary<string, string>();
            foreach (XElement member in _root.Elements("members").Elements("member"))
            {
                string tag = (string)member.Attribute("tag");
                if (!string.IsNullOrEmpty(tag) && !tags.ContainsKey(tag))
                {
                    tags.Add(tag, member.Value.Trim());
                }
            }
            return tags;
        }

        /// <summary>
        /// The text of the node of that name under the root (e.g. "guid"), or null.
        /// </summary>
        public string getISMNode(string name)
        {
            XElement node = _root.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return node == null ? null : node.Value.Trim();
        }
    }
}
