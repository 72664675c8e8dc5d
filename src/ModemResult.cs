/*
 * Parses a reply string of '|'-separated key=value pairs into a dialing result code and text, then
 * reports whether dialing succeeded or failed and gives a display string.
 */
using System;
using System.Windows.Forms;

namespace Linear.AccessBase.FirmwareUpdate
{   
    public class ModemResult
    {
        private enum ResultCodes
        {
            DIALING_NO_RESULT       = 0,
            DIALING_IN_PROGRESS     = 1,
            DIALING_ERROR           = 2,
            DIALING_SUCCESS         = 3
        };
        private ResultCodes _resultCodes;
        private string _strResult;
        
        public ModemResult (string strFromModem)
        {
            _strResult = "";
            _resultCodes = ResultCodes.DIALING_NO_RESULT;
            // Example: "Res=3|String=CONNECT" sets code 3 (success) and text "CONNECT"; other keys
            // are ignored, and a repeated key keeps its last value.
            string[] strResults = strFromModem.Split('|');
            foreach (string str in strResults)
            {
                string[] elements = str.Split('=');
                switch (elements[0])
                {
                    case ("Res"):
                        // The parsed integer is cast without a range check, so a value outside 0-3
                        // gives an unnamed code: both flags report false for it and ToString shows
                        // "No Result".
                        _resultCodes = (ResultCodes)int.Parse(elements[1]);
                        break;
                    case ("String"):
                        _strResult = elements[1];
                        break;
                }
            }
        }

        public bool IsOnline
        {
            get
            {
                if (_resultCodes == ResultCodes.DIALING_SUCCESS)
                    return true;
                else
                    return false;
           }
        }
        public bool Error
        {
            get
            {
                if (_resultCodes == ResultCodes.DIALING_ERROR)
                    return true;
                else
                    return false;
            }
        }
        public override string ToString()
        {
            // Errors get an "Error: " prefix, while in-progress and success show the text as
            // received.
            switch (_resultCodes)
            {
                case (ResultCodes.DIALING_ERROR):
                    return "Error: " + this._strResult;
                case (ResultCodes.DIALING_IN_PROGRESS):
                    return this._strResult;
                case (ResultCodes.DIALING_SUCCESS):
                    return this._strResult;
                default:
                    return "No Result";
            }
        }

    }
}
