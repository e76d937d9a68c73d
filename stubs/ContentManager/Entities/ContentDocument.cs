// Stand-in for the ContentManager library: one stored file.
using System.IO;

namespace ContentManager.Entities
{
    public class ContentDocument
    {
        public string guidDocument { get; set; }

        public string filename { get; set; }

        public string contentType { get; set; }

        public Stream content { get; set; }
    }
}
