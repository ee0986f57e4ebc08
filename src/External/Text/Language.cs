/*
 * Describes one text language by its code, numeric id and display name, and manages that
 * language's database file, named from the code plus SourceFileExtension. A copy under basepath
 * serves as the install source, and a copy under pathToSDFs is the installed one. Installable and
 * Installed check for those two files, and InstallLanguage copies the first onto the second,
 * overwriting it.
 */
using System;
using System.Drawing;
using System.IO;
namespace MelbeBex.Common.External.Text
{
    public class Language : IComparable
    {
        static public string SourceFileExtension = ".sdf";
        static public string DefaultLanguage = "ENG";
        
        private string code;
        private string displayed;
        private string path;
        private string sourcePath;
        private string pathToSDFs;
        private int id;
        
        public Language(string code, int id, string display, string serialHelpPath, string basepath, string pathToSDFs)
        {
            this.code = code;
            this.id = id;
            this.displayed = display;
            this.path = serialHelpPath;
            // Only the source path is stored whole; the installed path is rebuilt from pathToSDFs
            // each time it is needed.
            this.sourcePath = Path.Combine(basepath, code + SourceFileExtension);
            this.pathToSDFs = pathToSDFs;
        }

        public override string ToString()
        {
            return this.displayed;
        }

        public bool Installed
        {
            get
            {
                return File.Exists(Path.Combine(this.pathToSDFs, this.code + SourceFileExtension));
            }
        }

        public bool Installable
        {
            get
            {
                return File.Exists(sourcePath);
            }
        }

        public string Code
        {
            get { return this.code; }
        }

        public int LanguageId
        {
            get { return this.id; }
        }

        public Image Flag { get; set; }
        #region IComparable Members

        /// <summary>
        /// Compares the other object's display text against this one's, the reverse of the usual
        /// order, so sorting puts display names in descending order: "B" comes before "A". The
        /// argument must be a Language.
        /// </summary>
        public int CompareTo(object obj)
        {
            Language other = obj as Language;
            return other.ToString().CompareTo(this.displayed);
        }

        #endregion
        
        public void InstallLanguage()
        {
            // File.Copy throws when the source file is absent, so check Installable first.
            File.Copy(this.sourcePath, Path.Combine(pathToSDFs, this.code + SourceFileExtension), true);
        }
    }
}
