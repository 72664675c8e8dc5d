/*
 * Reads identification text stored inside a firmware image file. The constructor seeks to offset
 * 0x10000 and reads five zero-terminated strings in a row, casting each byte straight to a char:
 * target, version, database version, product line and configuration. ValidateFile is static and
 * looks only at the first two strings, rejecting a file when either is unterminated or too long.
 * Four of the strings have read-only properties; the database version is read but has no accessor.
 */
using System;
using System.IO;

namespace Linear.AccessBase.FirmwareUpdate
{
	public class FileUpdateInfo
	{
        public FileUpdateInfo(string strFile)
        {
            _strTarget = "";
            _strVersion = "";
            _strDatabaseVersion = "";
            _strProductLine = "";
            _strConfiguration = "";
            FileStream fileStream = new FileStream(strFile,FileMode.Open, FileAccess.Read);
            fileStream.Seek(0x10000, SeekOrigin.Begin);
            int nChar;
            // The test is > 0, so a zero terminator and -1 at end of file both end a field. A
            // truncated file yields short or empty strings rather than an error; for example,
            // bytes 'A','B',0 give "AB".
            while((nChar=fileStream.ReadByte())>0)
                _strTarget +=(char)nChar;
            while ((nChar=fileStream.ReadByte())>0)
                _strVersion +=(char)nChar;
            while ((nChar=fileStream.ReadByte())>0)
                _strDatabaseVersion +=(char)nChar;
            while ((nChar=fileStream.ReadByte())>0)
                _strProductLine +=(char)nChar;
            while ((nChar=fileStream.ReadByte())>0)
                _strConfiguration +=(char)nChar;

            fileStream.Close();
        }
        public static bool ValidateFile(string strFile)
        {
            // Any exception while opening, seeking or reading, such as a missing or locked file,
            // is turned into a false result.
            try
            {
                FileStream fileStream = new FileStream(strFile, FileMode.Open, FileAccess.Read);

                fileStream.Seek(0x10000, SeekOrigin.Begin);
                string strTarget="";
                string strVersion="";
                int nChar;

                int i=0;
                // Unlike the constructor, this loop stops only on a zero byte. End of file (-1) is
                // caught inside the loop and makes the file invalid.
                while ((nChar = fileStream.ReadByte()) != 0)
                {
                    // The post-increment compares before counting, so bytes 1 to 31 see i = 0 to
                    // 30 and pass. A 32nd non-zero byte sees 31 and fails, so each field may hold
                    // at most 31 characters.
                    if(i++>30 || nChar==-1)
                    {
                        fileStream.Close();
                        return false;
                    }
                    strTarget += (char)nChar;
                }
                i=0;
                while ((nChar = fileStream.ReadByte()) != 0)
                {
                    if(i++>30 || nChar==-1)
                    {
                        fileStream.Close();
                        return false;
                    }
                    strVersion += (char)nChar;
                }
                fileStream.Close();
            }
            catch (Exception)
            { return false; }
            return true;
        }
        public string Target
        {
            get { return _strTarget; } 
        }
        public string Version
        {
            get { return _strVersion; }
        }
        public string Configuration 
        {
            get { return _strConfiguration; }
        }
        public string ProductLine
        {
            get { return _strProductLine; }
        }

        private string _strTarget;
        private string _strVersion;
        private string _strDatabaseVersion;
        private string _strProductLine;
        private string _strConfiguration;
	}
}
