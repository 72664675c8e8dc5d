/*
 * Holds what the firmware match and the programming steps share: the chosen image's version, file
 * path and date, and the controller status read from the device. Programmer stores
 * ControllerStatus and reads FileName and Date.
 */
using System;

namespace Linear.AccessBase.FirmwareUpdate
{
    public class SelectedFirmwareUpdate
    {
        private string _strVersion;
        private string _strFileName;
        /// <summary>
        /// Not set by the constructor, so it stays DateTime.MinValue until assigned.
        /// </summary>
        private DateTime _Date;
        /// <summary>
        /// Null until a status reply has been stored.
        /// </summary>
        private NetPacketStatus _packetStatus;
        
        public SelectedFirmwareUpdate()
        {
            _strVersion = "";
            _strFileName = "";
            _packetStatus = null;
        }
        // Firmware that will be installed
        public string Version
        {
            get
            {
                return _strVersion;
            }
            set
            {
                _strVersion = value;
            }
        }
        public string FileName
        {
            get
            {
                return _strFileName;
            }
            set
            {
                _strFileName = value;
            }
        }
        public DateTime Date
        {
            get
            {
                return _Date;
            }
            set
            {
                _Date = value;
            }
        }
        public NetPacketStatus ControllerStatus
        {
            get
            {
                return _packetStatus;
            }
            set
            {
                _packetStatus = value;
            }
        }
    }   // End class SelectedFirmwareUpdate
}
