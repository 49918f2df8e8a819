using NewTek;
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace BravoTo.Module.NDI
{

    public class NDISource
    {
        private string _name = string.Empty;
        private string _computerName = string.Empty;
        private string _sourceName = string.Empty;

        private Uri _uri = null;

        public NDISource()
        {

        }

        public NDISource(NDIlib.source_t source_t)
        {
            Name = Helpers.UTF8Converter.Convert(source_t.p_ndi_name);
        }

        public NDISource(String name)
        {
            Name = name;
        }

        public NDISource(NDISource previousSource)
        {
            Name = previousSource.Name;
            _uri = previousSource._uri;
        }

        /// <summary>
        /// NDI source uri.
        /// </summary>
        public Uri Uri
        {
            get { return _uri; }
        }

        /// <summary>
        /// NDI source full name.
        /// </summary>
        public string Name
        {
            get { return _name; }
            private set
            {
                _name = value;
                var index = _name.IndexOf(" (");
                _computerName = _name.Substring(0, index);
                _sourceName = Regex.Match(_name, @"(?<=\().+?(?=\))").Value;

                // When the pieces do not form an absolute uri, Uri is left null instead of
                // throwing.
                if (!Uri.TryCreate($"ndi://{_computerName}/{WebUtility.UrlEncode(_sourceName)}", UriKind.Absolute, out _uri))
                {
                    _uri = null;
                }
            }
        }

        /// <summary>
        /// NDI source computer name.
        /// </summary>
        public string ComputerName
        {
            get { return _computerName; }
        }

        /// <summary>
        /// NDI source selected source name.
        /// </summary>
        public string SourceName
        {
            get { return _sourceName; }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
