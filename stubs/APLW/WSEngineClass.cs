// A stand-in for the APL WS engine (COM class 0C2A87CF-1509-4000-B344-7BA9EACF123A), which is not
// rebuilt here: it answers what PVAPI asks of the engine and computes each answer from what it is
// given. Anything else it is asked is a COMException, the way the engine reports an APL error.
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace APLW
{
    public class WSEngineClass : WSEngine
    {
        private static readonly string Version = "WSEngine stand-in " + typeof(WSEngineClass).Assembly.GetName().Version;

        private string userDir = Directory.GetCurrentDirectory();
        private string wsid = "";

        public int Visible { get; set; }

        private static string SysDir => Path.GetDirectoryName(typeof(WSEngineClass).Assembly.Location);

        private static COMException Error(string what) => new COMException("APL error: " + what);

        public object Call(string FunctionName, object Argument, object LeftArgument)
        {
            switch (FunctionName)
            {
                case "SYSDIR":
                    return SysDir;
                case "USERDIR":
                    return userDir;
                case "API_Call":
                    string function = LeftArgument as string;
                    if (string.IsNullOrWhiteSpace(function))
                        throw Error("VALUE ERROR: no such function");
                    if (function == "SHUTDOWN")
                        return null;
                    return new object[] { 0, Argument };
                default:
                    throw Error("VALUE ERROR: " + FunctionName);
            }
        }

        public object SysCall(string FunctionName, object Argument, object LeftArgument)
        {
            switch (FunctionName)
            {
                case "SYSVER":
                    return Version;
                // No file is ever tied by the stand-in, so there are no tie numbers to give or untie.
                case "FNUMS":
                case "CFNUMS":
                case "XFNUMS":
                case "NNUMS":
                case "XNNUMS":
                    return new int[0];
                case "FUNTIE":
                case "CFUNTIE":
                case "NUNTIE":
                    return null;
                case "CHDIR":
                    string dir = Path.Combine(userDir, (string)Argument);
                    if (!Directory.Exists(dir))
                        throw Error("DOMAIN ERROR: no such directory " + dir);
                    userDir = Path.GetFullPath(dir);
                    return null;
                default:
                    throw Error("VALUE ERROR: " + FunctionName);
            }
        }

        public object Exec(string Expression)
        {
            Match m;
            if (Expression == "PROVER")
                return Version;
            if (Expression == "SENT'END'")
                return null;
            if ((m = Regex.Match(Expression, @"^INIGET '\[(.*)\] (.*)'$")).Success)
                return IniGet(m.Groups[1].Value, m.Groups[2].Value);
            if ((m = Regex.Match(Expression, @"^(-?\d+) \+ (-?\d+)$")).Success)
                return int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value);
            if (Expression.StartsWith(")LOAD "))
            {
                string path = Expression.Substring(6);
                if (!File.Exists(Path.Combine(userDir, path.Replace('\\', Path.DirectorySeparatorChar) + ".w3")))
                    throw Error("WS NOT FOUND: " + path);
                wsid = path;
                return null;
            }
            throw Error("SYNTAX ERROR: " + Expression);
        }

        /// <summary>
        /// The value of key in [section] of aplw.ini in SYSDIR: a whole number as int, any other
        /// value as its text, and "" for a missing file, section or key.
        /// </summary>
        private static object IniGet(string section, string key)
        {
            string file = Path.Combine(SysDir, "aplw.ini");
            if (!File.Exists(file))
                return "";
            string current = null;
            foreach (string line in File.ReadAllLines(file))
            {
                string l = line.Trim();
                if (l.StartsWith("[") && l.EndsWith("]"))
                    current = l.Substring(1, l.Length - 2).Trim();
                else if (current == section && l.Contains("=") && l.Substring(0, l.IndexOf('=')).Trim() == key)
                {
                    string value = l.Substring(l.IndexOf('=') + 1).Trim();
                    return int.TryParse(value, out int i) ? (object)i : value;
                }
            }
            return "";
        }

        public object get_SysVariable(string VariableName)
        {
            if (VariableName != "WSID")
                throw Error("VALUE ERROR: " + VariableName);
            return wsid;
        }

        public void set_SysVariable(string VariableName, object pValue)
        {
            throw Error("VALUE ERROR: " + VariableName);
        }

        public object this[string VariableName]
        {
            get => throw Error("VALUE ERROR: " + VariableName);
            set => throw Error("VALUE ERROR: " + VariableName);
        }
    }
}
