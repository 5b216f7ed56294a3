/*
 * Maps file extensions to MIME types and MIME types to default extensions with two lower-cased
 * switch tables, and derives an extension from a URI. A URI lookup strips the query and fragment,
 * finds an extension in the last path segment that contains a dot, then maps it to a type.
 */
using System;
using System.Linq;

namespace WebUrl45.Helper
{
    class MIMEHelper
    {

        //Supported Document Formats
        private const string FLASH = "application/x-shockwave-flash";
        private const string PDF = "application/pdf";
        private const string RTF = "application/rtf";
        private const string SMIL = "application/smil";
        private const string XHTML = "application/xhtml+xml";
        private const string XML = "text/xml";
        private const string PLAIN_TEXT = "text/plain";
        private const string VCARD = "text/x-vcard";
        private const string HTML = "text/html";

        //Supported Archive and Compression Formats
        private const string CAB = "application/vnd.ms-cab-compressed";
        private const string MSI = "application/x-msi";
        private const string TAR = "application/x-tar";
        private const string ZIP = "application/zip";
        private const string _7Z = "application/x-7z-compressed";
        private const string RAR = "application/x-rar-compressed";
        private const string GZIP = "application/gzip";

        //Supported Image Formats
        private const string BMP = "image/bmp";
        private const string GIF = "image/gif";
        private const string JPG = "image/jpeg";
        private const string ICON = "image/x-icon";
        private const string MS_ICON = "image/vnd.microsoft.icon";
        private const string PNG = "image/png";
        private const string SVG_XML = "image/svg+xml";

        //Supported Audio Formats
        private const string WAVE = "audio/wave";
        private const string WAV = "audio/wav";
        private const string WEBM_AUDIO = "audio/webm";
        //Supported Video Formats
        private const string MPEG = "video/mpeg";
        private const string OGV = "video/ogg";
        private const string WEBM_VIDEO = "video/webm";

        public static string GetMimeType(Uri uri)
        {
            var extension = GetExtension(uri);
            return GetMimeType(extension);
        }

        /// <summary>
        /// Blank input and unknown extensions both return null.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
                return null;

            return Get_MIME_Type(extension);
        }

        /// <summary>
        /// Blank input returns null, but an unknown type returns an empty string, so callers can
        /// tell the two apart.
        /// </summary>
        public static string GetDefaultExtension(string mimeType)
        {
            if (string.IsNullOrWhiteSpace(mimeType))
                return null;

            return Get_MIME_Extension(mimeType);
        }

        /// <summary>
        /// Lower-casing lets "Application/PDF" match. Both icon types map to ".ico" and both wave
        /// types to ".wav".
        /// </summary>
        private static string Get_MIME_Extension(string mimeType)
        {
            mimeType = mimeType.ToLower();

            switch (mimeType)
            {
                // Supported Document Formats
                case FLASH: return ".swf";
                case PDF: return ".pdf";
                case RTF: return ".rtf";
                case SMIL: return ".smil";
                case XHTML: return ".xhtml";
                case XML: return ".xml";
                case PLAIN_TEXT: return ".txt";
                case VCARD: return ".vcf";
                case HTML: return ".html";

                //Supported Archive and Compression Formats
                case CAB: return ".cab";
                case MSI: return ".msi";
                case TAR: return ".tar";
                case ZIP: return ".zip";
                case _7Z: return ".7z";
                case RAR: return ".rar";
                case GZIP: return ".gz";

                //Supported Image Formats
                case BMP: return ".bmp";
                case GIF: return ".gif";
                case JPG: return ".jpg";
                case ICON: return ".ico";
                case MS_ICON: return ".ico";
                case PNG: return ".png";
                case SVG_XML: return ".svg";
                //Supported Audio Formats
                case WAVE: return ".wav";
                case WAV: return ".wav";
                case WEBM_AUDIO: return ".weba";
                //Supported Video Formats
                case MPEG: return ".mpeg";
                case OGV: return ".ogv";
                case WEBM_VIDEO: return ".webm";
                default: break;
            }

            return string.Empty;
        }

        /// <summary>
        /// Several extensions share one type: ".txt" and ".text", ".jpg" and ".jpeg". ".ico" gives
        /// the vnd.microsoft.icon type and ".wav" gives audio/wave, so only those types survive a
        /// round trip. Anything absent, such as ".htm", returns null.
        /// </summary>
        private static string Get_MIME_Type(string extension)
        {
            extension = extension.ToLower();

            switch (extension)
            {
                // Supported Document Formats
                case ".swf": return FLASH;
                case ".pdf": return PDF;
                case ".rtf": return RTF;
                case ".smil": return SMIL;
                case ".xhtml": return XHTML;
                case ".xml": return XML;
                case ".txt": return PLAIN_TEXT;
                case ".text": return PLAIN_TEXT;
                case ".vcf": return VCARD;
                case ".html": return HTML;
                // Supported Archive and Compression Formats
                case ".cab": return CAB;
                case ".msi": return MSI;
                case ".tar": return TAR;
                case ".zip": return ZIP;
                case ".7z": return _7Z;
                case ".rar": return RAR;
                case ".gz": return GZIP;
                // Supported Image Formats
                case ".bmp": return BMP;
                case ".gif": return GIF;
                case ".jpeg": return JPG;
                case ".jpg": return JPG;
                case ".ico": return MS_ICON;
                case ".png": return PNG;
                case ".svg": return SVG_XML;
                // Supported Audio Formats
                case ".wav": return WAVE;
                case ".weba": return WEBM_AUDIO;
                // Supported Video Formats
                case ".mpeg": return MPEG;
                case ".ogv": return OGV;
                case ".webm": return WEBM_VIDEO;
                default: break;
            }

            return null;
        }

        private static string GetExtension(Uri uri)
        {
            var strUri = uri.ToString().Split('?', '#')[0];
            var split = strUri.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var str in split.Reverse())
            {
                if (str.IndexOf('.') >= 0)
                    return System.IO.Path.GetExtension(str);
            }
            return null;
        }
    }
}
