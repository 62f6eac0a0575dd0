using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Helpers shared by all pages: language texts and icons from the application resources,
    /// the connection texts of the search and reconnect pages, and small WPF utilities.
    /// </summary>
    public static class ToolFuncs
    {
        public const double OPACITIENABLE = 1.0;
        public const double OPACITIDISABLE = 0.4;
        /// <summary>
        /// Modbus TCP port and PLC data block used when the text gives none.
        /// </summary>
        public const ushort DEFAULT_PORT = 502;
        public const ushort DEFAULT_DB = 1;

        /// <summary>
        /// Text of the current language (Lang_XX.xaml merged by MainWindow.SetLanguage); the key
        /// itself when the dictionary has no such entry.
        /// </summary>
        public static string GetText(string key)
        {
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        /// <summary>
        /// Same lookup for names that come from outside (file names, product lines), which may
        /// have no entry.
        /// </summary>
        public static string TryGetText(string key)
        {
            return GetText(key);
        }

        public static ControlTemplate GetIcon(string name)
        {
            return Application.Current?.TryFindResource(name) as ControlTemplate;
        }

        public static Task Wait(int ms)
        {
            return Task.Delay(ms);
        }

        /// <summary>
        /// Parses "a.b.c.d:port". With useDefault a text without port gets DEFAULT_PORT.
        /// </summary>
        public static bool CheckIPTCP(string text, bool useDefault, out string ip, out ushort port)
        {
            return CheckIP(text, ':', useDefault, DEFAULT_PORT, out ip, out port);
        }

        /// <summary>
        /// Parses "a.b.c.d_DB". With useDefault a text without data block gets DEFAULT_DB.
        /// </summary>
        public static bool CheckIPPLC(string text, bool useDefault, out string ip, out ushort db)
        {
            return CheckIP(text, '_', useDefault, DEFAULT_DB, out ip, out db);
        }

        private static bool CheckIP(string text, char separator, bool useDefault, ushort def, out string ip, out ushort number)
        {
            ip = "";
            number = useDefault ? def : (ushort)0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] parts = text.Trim().Split(separator);
            if (parts.Length > 2) return false;
            if (parts.Length == 2 && !ushort.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out number)) return false;
            if (parts.Length == 1 && !useDefault) return false;
            string[] bytes = parts[0].Split('.');
            if (bytes.Length != 4) return false;
            foreach (string b in bytes)
                if (!byte.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out _)) return false;
            ip = IPAddress.Parse(parts[0]).ToString();
            return true;
        }

        /// <summary>
        /// IP part of a PLC ("ip_DB") or TCP ("ip:port") connection text.
        /// </summary>
        public static string GetIPPLC(string connection)
        {
            if (connection == null) return "";
            int i = connection.IndexOfAny(new char[] { '_', ':' });
            return i < 0 ? connection : connection.Substring(0, i);
        }

        /// <summary>
        /// "COMn" (upper case) out of a serial connection text, "" when it names none.
        /// </summary>
        public static string GetCOM(string connection)
        {
            Match m = Regex.Match(connection ?? "", @"COM\d+", RegexOptions.IgnoreCase);
            return m.Success ? m.Value.ToUpper() : "";
        }

        /// <summary>
        /// Letters with diacritics (á, č, ô...) mapped to their base letters.
        /// </summary>
        public static string ReplaceNational(string s)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static T TryFindParent<T>(DependencyObject child) where T : class
        {
            while (child != null)
            {
                if (child is T found) return found;
                child = (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            }
            return null;
        }
    }
}
