// Stand-in for IniFile of the RandM.RMLib door library, which no registry serves: it hands the
// reading and writing on to the ini-parser-netstandard package.
using System.IO;
using System.Text;
using IniParser;
using IniParser.Model;

namespace RandM.RMLib
{
    public class IniFile
    {
        private readonly FileIniDataParser _Parser = new FileIniDataParser();
        private readonly string _FileName;
        private readonly IniData _Data;

        public IniFile(string fileName)
        {
            _FileName = fileName;
            _Data = File.Exists(fileName) ? _Parser.ReadFile(fileName) : new IniData();
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            return _Data[section]?[key] ?? defaultValue;
        }

        public void WriteString(string section, string key, string value)
        {
            _Data.Sections.AddSection(section);
            _Data[section][key] = value;
        }

        public void DeleteKey(string section, string key)
        {
            _Data[section]?.RemoveKey(key);
        }

        // Writes the file, with the changes, back to where it was read from.
        public void Save()
        {
            _Parser.WriteFile(_FileName, _Data, new UTF8Encoding(false));
        }
    }
}
