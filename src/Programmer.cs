/*
 * Drives a controller firmware update as a state machine: each Process call runs one step and
 * moves _ProgramState, returning Processing until the Error or Done state is reached. Traffic uses
 * a serial port when SetConnection supplied one, otherwise the modem.dll functions. After
 * IsConnected is set, the steps log in, read controller status, ask the parent to match a firmware
 * file, lock out the node, load and pad the image and write node and password strings into it,
 * send it block by block with acknowledgement retries, then soft-reset the node. Progress text
 * goes out through the parent's result events.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;

namespace Linear.AccessBase.FirmwareUpdate
{   
    public class Programmer
    {
        /// <summary>
        /// Process returns Processing while steps remain, and Error or Success once the machine
        /// sits in a final state.
        /// </summary>
        public enum ProcessResult
        {
            Error = 0,
            Success = 1,
            Processing = 2
        };

        public enum ProcessAction
        {
            Send,
            Response
        };
        /// <summary>
        /// Member order is the flow: most states advance with ++ and GetFirmwareUpdateReply steps
        /// back with --, so inserting or reordering members changes which step runs next.
        /// </summary>
        private enum ProgramStates
        {
            WaitingForConnection = 0,
            SendLogIn,
            GetLogInResult,
            SendStatusRequest,
            GetStatus,                      // Request and verify controller status
            FindFirmwareUpdate,
            SendNodeLockOut,
            GetNodeLockOutResult,
            PrepareFirmwareUpdate,
            SendFirmwareUpdate,
            GetFirmwareUpdateReply,
            SendNodeSoftReset,
            Error,
            Done
        };

        /// <summary>
        /// When non-null, SendData and ReceiveData use this port; when null, they fall back to the
        /// modem.dll functions.
        /// </summary>
        public SerialPorts.SerialPort _serialPort;
        private WorkerThread _workerParent;
        private SelectedLine _selectedLine;
        private SelectedFirmwareUpdate _selectedFirmwareUpdate;
        /// <summary>
        /// Filled one byte at a time by AddByteToBuffer at _nInBufferIndex and checked by
        /// ReceivedData; ReceiveData reads into its own buffers instead.
        /// </summary>
        private byte[] _resultBuffer;
        private int _nInBufferIndex;
        private bool _bIsDone = false;
        private bool _bIsConnected = false;
        /// <summary>
        /// Holds the whole padded image; _nFirmwareProgress indexes the next block to consider and
        /// _nBlockSize (4096 after Initialize) is the bytes per block.
        /// </summary>
        private byte[] _FirmwareBuffer;
        private int _nFirmwareProgress;
        private int _nBlockSize;
        /// <summary>
        /// Attempts left for the current block's acknowledgement, reset to MaxRetries after each
        /// acknowledged block.
        /// </summary>
        private int _nRetries;

        /// <summary>
        /// Shared by every instance. With 5, a block is sent once plus four resends; the fifth
        /// missed acknowledgement takes _nRetries to 0 and the machine to Error.
        /// </summary>
        public static int MaxRetries = 5;

        /// <summary>
        /// Modem transport, used when no serial port is set; ModemReceive is given the wait in ms
        /// and the wanted command byte, and its return is treated as a byte count.
        /// </summary>
        [DllImport("modem.dll", EntryPoint = "ModemSend")]
        public static extern bool ModemSend(byte[] buffer, int nBytesToSend);
        [DllImport("modem.dll", EntryPoint = "ModemReceive")]
        public static extern int ModemReceive(byte[] buffer, int nBufferSize, int nLongestWait, byte ucWantedResult);
        [DllImport("modem.dll", EntryPoint = "HangupCall")]
        public static extern bool HangupCall();

        /// <summary>
        /// Initialize runs first, then the receive buffer is allocated; the fields keep references
        /// to the same line and selection objects, and later states fill the selection's
        /// ControllerStatus.
        /// </summary>
        public Programmer(ref WorkerThread workerParent, ref SelectedLine selectedLine, ref SelectedFirmwareUpdate selectedFirmwareUpdate)
        {
            Initialize();
            _resultBuffer = new Byte[4096];
            _workerParent = workerParent;
            _selectedLine = selectedLine;
            _selectedFirmwareUpdate = selectedFirmwareUpdate;
        }

        /// <summary>
        /// Puts the machine back in WaitingForConnection and drops the serial port and loaded
        /// image, so SetConnection and IsConnected are needed again before Process advances.
        /// </summary>
        public void Initialize()
        {
            _serialPort = null;
            _ProgramState = ProgramStates.WaitingForConnection;
            _bIsDone = false;
            _bIsConnected = false;
            _FirmwareBuffer = null;
            _nFirmwareProgress = 0;
            _nBlockSize = 4096;
        }

        /// <summary>
        /// HangupCall runs whether or not a serial port was in use.
        /// </summary>
        public void CloseAll()
        {
            if (_serialPort != null)
                _serialPort.Close();
            HangupCall();
        }
        public bool IsDone
        {
            set
            {
                _bIsDone = value;
            }
            get
            {
                return _bIsDone;
            }
        }
        public bool IsConnected
        {
            set
            {
                _bIsConnected = value;
            }
            get
            {
                return _bIsConnected;
            }
        }
        /// <summary>
        /// The index is not rewound by Initialize or any other shown method, so the total bytes
        /// added over the object's life must stay within the 4096-byte buffer.
        /// </summary>
        public void AddByteToBuffer(byte ucByte)
        {
            _resultBuffer[_nInBufferIndex++] = ucByte;
        }

        // If enough data is received and it appears valid this returns true
        // View it as initial packet validation only
        public bool ReceivedData()
        {
            // Below four buffered bytes nothing is parsed; otherwise NetPacket sees the whole
            // 4096-byte array, including unfilled bytes past _nInBufferIndex.
            if (_nInBufferIndex < 4)
                return false;

            NetPacket dataReceived = new NetPacket(_resultBuffer);
            return dataReceived.IsPacketValid;
        }

        /// <summary>
        /// Only an object whose runtime type is named SerialPort is taken; anything else leaves
        /// _serialPort as it was, so traffic stays on the modem.
        /// </summary>
        public void SetConnection(Object connection)
        {
            if (connection.GetType().Name.Equals("SerialPort"))
                _serialPort = (SerialPorts.SerialPort)connection;
        }

        /// <summary>
        /// Current step, moved only by Process and reset by Initialize.
        /// </summary>
        ProgramStates _ProgramState = ProgramStates.WaitingForConnection;
        
        /// <summary>
        /// Runs one state's step per call, and the caller repeats the call while Processing comes
        /// back. WaitingForConnection returns Processing until IsConnected is true; Error and Done
        /// set IsDone and return their result again on every later call.
        /// </summary>
        public ProcessResult Process()
        {
            switch (_ProgramState)
            {
                case (ProgramStates.WaitingForConnection):
                    if (IsConnected)
                    {
                        _ProgramState++;
                    }
                    break;
                case (ProgramStates.SendLogIn):
                    _workerParent.FireResultEvent(new ThreadResultString("Sending login...", ThreadResultString.Action.AddNewLine));
                    // This is the only send whose SendData result is checked; for the later sends,
                    // a lost request shows up as a failed reply wait.
                    if (!SendData(NetData.GetLogin(_selectedLine.Password, _selectedLine.Net, _selectedLine.Node)))
                    {
                        _workerParent.FireResultEvent(new ThreadResultString("Error sending login", ThreadResultString.Action.AddToLatestLine));
                        _ProgramState = ProgramStates.Error;
                        break;
                    }
                    _ProgramState++;
                    break;
                case (ProgramStates.GetLogInResult):

                    ThreadResult resultError = null;
                    // Waits up to 5 s for an acknowledgement; resultError gets text only for an
                    // invalid packet and is not shown here.
                    NetPacket netPacketLogin = ReceiveData(ref resultError, 5000, NetData.NetCommands.CommandAck);
                    if (netPacketLogin == null)
                    {
                        _workerParent.FireResultEvent(new ThreadResultString("Login error.", ThreadResultString.Action.AddNewLine));
                        _ProgramState = ProgramStates.Error;
                        break;
                    }
                    _workerParent.FireResultEvent(new ThreadResultString("Logged in.", ThreadResultString.Action.AddToLatestLine));
                    _ProgramState++;
                    break;
                case (ProgramStates.SendStatusRequest):
                    _workerParent.FireResultEvent(new ThreadResultString("Getting controller configuration...", ThreadResultString.Action.AddNewLine));
                    SendData(NetData.GetPollStatus(_selectedLine.Net, _selectedLine.Node));
                    _ProgramState++;
                    break;
                case (ProgramStates.GetStatus):
                    resultError = null;
                    // The cast relies on ReceiveData rebuilding status-type replies as
                    // NetPacketStatus. The stored status later supplies the controller type that
                    // AddUpdateInformation writes into the image.
                    NetPacketStatus status = (NetPacketStatus)ReceiveData(ref resultError, 4000, NetData.NetCommands.CommandStatus);
                    if (status == null)
                    {
                        // Status and lockout failures go to Error without a message of their own.
                        _ProgramState = ProgramStates.Error;
                        break;
                    }
                    _selectedFirmwareUpdate.ControllerStatus = status;
                    // Print status to status window
                    _workerParent.FireResultEvent(new ThreadResultString("Found " + _selectedFirmwareUpdate.ControllerStatus.ControllerType + " version " +
                                                                        _selectedFirmwareUpdate.ControllerStatus.FirmwareVersion +
                                                                        " configuration " + _selectedFirmwareUpdate.ControllerStatus.Configuration + ".",
                                                                        ThreadResultString.Action.AddToLatestLine));
                    _ProgramState++;
                    break;
                case (ProgramStates.FindFirmwareUpdate):
                    _workerParent.FireResultEvent(new ThreadResultString("Matching firmware update...", ThreadResultString.Action.AddNewLine));
                    // The parent's handler can swap the selection object through ref; the
                    // following states read FileName and Date from whatever selection results.
                    if (_workerParent.FireMatchFirmwareUpdate(ref _selectedFirmwareUpdate))
                    {
                        _workerParent.FireResultEvent(new ThreadResultString("Found acceptable firmware update. (" + _selectedFirmwareUpdate.Date.ToString(FormMain.TimeFormat) + ")",
                                                                             ThreadResultString.Action.AddToLatestLine));
                        _ProgramState++;
                    }
                    else
                    {
                        _workerParent.FireResultEvent(new ThreadResultString("Error: No Firmware update matching selected controller.", ThreadResultString.Action.AddNewLine));
                        _ProgramState = ProgramStates.Error;
                    }
                    break;
                case (ProgramStates.SendNodeLockOut):
                    _workerParent.FireResultEvent(new ThreadResultString("Preparing contoller for update...", ThreadResultString.Action.AddNewLine));
                    SendData(NetData.GetNodeLockout( _selectedLine.Net, _selectedLine.Node));
                    _ProgramState++;
                    break;
                case (ProgramStates.GetNodeLockOutResult):
                    resultError = null;
                    NetPacket lockoutReply = ReceiveData(ref resultError, 5000, NetData.NetCommands.CommandAck);
                    if (lockoutReply == null)
                    {
                        _ProgramState = ProgramStates.Error;
                        break;
                    }
                    _workerParent.FireResultEvent(new ThreadResultString("Controller ready for firmwareupdate.", ThreadResultString.Action.AddToLatestLine));
                    _ProgramState++;
                    break;
                case (ProgramStates.PrepareFirmwareUpdate):
                    _workerParent.FireResultEvent(new ThreadResultString("Preparing firmware update to be sent...", ThreadResultString.Action.AddNewLine));
                    // A missing or unreadable file makes the FileStream constructor throw out of
                    // Process.
                    FileStream fileToSend = new FileStream( _selectedFirmwareUpdate.FileName, FileMode.Open, FileAccess.Read);
                    // Sized to whole blocks: a last part shorter than a block is padded with 0xFF, as erased flash reads
                    _FirmwareBuffer = new byte[(fileToSend.Length + _nBlockSize - 1) / _nBlockSize * _nBlockSize];
                    // Example: a 70000-byte file gives (70000+4095)/4096 = 18 blocks, a 73728-byte
                    // buffer, and bytes 70000 to 73727 set to 0xFF before the file is read in.
                    for (long index = fileToSend.Length; index < _FirmwareBuffer.Length; index++)
                        _FirmwareBuffer[index] = 0xff;
                    // A single Read call loads the file into the start of the buffer, leaving the
                    // padding past it.
                    fileToSend.Read(_FirmwareBuffer, 0, (int)fileToSend.Length);
                    fileToSend.Close();
                    // Runs after the read because it scans the loaded image; it changes only this
                    // in-memory copy, not the file on disk.
                    AddUpdateInformation(_FirmwareBuffer);
                    _nFirmwareProgress = 0;
                    _workerParent.FireResultEvent(new ThreadResultString("Ready to send firmware update.", ThreadResultString.Action.AddToLatestLine));
                    _workerParent.FireResultEvent(new ThreadResultString("Sending firmware update...", ThreadResultString.Action.AddNewLine));
                    _ProgramState++;
                    // Arms the retry count for the first block sent.
                    _nRetries = MaxRetries;
                    break;
                case (ProgramStates.SendFirmwareUpdate):
                    bool bUpdateDone = false;
                    // Blocks made entirely of 0xFF are skipped without being sent. The first block
                    // with any other byte is sent and the machine moves to the reply state, with
                    // _nFirmwareProgress left on that block until it is acknowledged.
                    for (; _nFirmwareProgress < (_FirmwareBuffer.Length / _nBlockSize); )
                    {
                        for (int index = _nFirmwareProgress * _nBlockSize; index < ((_nFirmwareProgress + 1) * _nBlockSize); index++)
                        {
                            if (_FirmwareBuffer[index] != 0xff)
                            {
                                bUpdateDone = true;
                                break;
                            }
                        }
                        if (!bUpdateDone)
                        {
                            _nFirmwareProgress++;
                        }
                        else
                        {
                            // Print status update
                            _workerParent.FireResultEvent(new ThreadResultString("Sending firmware update... (" + (_nFirmwareProgress+1) + " of up to " +
                                                         (_FirmwareBuffer.Length / _nBlockSize) + " blocks sent)",
                                                         ThreadResultString.Action.ReplaceLatestLine));
                            // Send program
                            SendData(NetData.GetNodeProgram( _selectedLine.Net, _selectedLine.Node, _FirmwareBuffer, _nFirmwareProgress, _nBlockSize));
                            _ProgramState++;
                            break;
                        }
                    }
                    // Reached only when every remaining block was blank; for example, after the
                    // last data block is acknowledged, the scan runs to the block count and the
                    // machine moves on to soft reset.
                    if ((_nFirmwareProgress == (_FirmwareBuffer.Length / _nBlockSize)) && !bUpdateDone)
                    {
                        _ProgramState = ProgramStates.SendNodeSoftReset;
                    }
                    break;
                case (ProgramStates.GetFirmwareUpdateReply):
                    resultError = null;
                    // Block writes get 15 s, longer than the other reply waits.
                    NetPacket programReply = ReceiveData(ref resultError, 15000, NetData.NetCommands.CommandAck);
                    // If the first try doesn't work try again a few times
                    if (programReply == null)
                    {
                        _nRetries--;
                        if (_nRetries <= 0)
                        {
                            _ProgramState = ProgramStates.Error;
                            break;
                        }
                        else
                        {
                            _workerParent.FireResultEvent(new ThreadResultString(" (Resending)", ThreadResultString.Action.AddToLatestLine));
                            Thread.Sleep(500);
                        }
                    }
                    else
                    {
                        _nFirmwareProgress++;
                        _nRetries = MaxRetries;
                    }
                    // Unless retries ran out, this steps back to SendFirmwareUpdate: after a miss
                    // the same block is resent, and after an acknowledgement the incremented
                    // progress selects the next non-blank block.
                    _ProgramState--;
                    break;
                case (ProgramStates.SendNodeSoftReset):
                    _workerParent.FireResultEvent(new ThreadResultString("Finishing firmware update...", ThreadResultString.Action.AddNewLine));
                    SendData(NetData.GetNodeSoftReset(_selectedLine.Net, _selectedLine.Node));
                    // No reply is awaited after the reset command; the one-second pause comes
                    // before Done.
                    Thread.Sleep(1000);
                    _ProgramState = ProgramStates.Done;
                    break;
                case (ProgramStates.Error):
                    IsDone = true;
                    return ProcessResult.Error;
                case (ProgramStates.Done):
                    IsDone = true;
                    return ProcessResult.Success;
            }
            return ProcessResult.Processing;
        }


        /// <summary>
        /// Starting at offset 65536, walks past five zero-terminated strings (the byte at 65536
        /// itself is not tested) and writes four more after the fifth zero, one byte per char:
        /// node, "Updated Controller " plus node, controller type, and password. For example, node
        /// 12 writes "12\0Updated Controller 12\0" and then the rest. The image must be over 64 KiB
        /// and contain those terminators.
        /// </summary>
        private void AddUpdateInformation(Byte[] buffer)
        {           // Node Type
            int nIndex = 65536;
            do
            {
                nIndex++;                                   // Description
            }
            while ((buffer[nIndex] != 0x00) );
            do
            {
                nIndex++;                                   // Configuration
            }
            while ((buffer[nIndex] != 0x00) );
            do
            {
                nIndex++;                                   // Version
            }
            while ((buffer[nIndex] != 0x00) );
            do                                              // Compile Date
            {
                nIndex++;
            }
            while ((buffer[nIndex] != 0x00));
            do                                              // Compile Time
            {
                nIndex++;
            }
            while ((buffer[nIndex] != 0x00) );
            nIndex++;
            string str = _selectedLine.Node.ToString();
            for (int x = 0; x < str.Length; x++)
                buffer[nIndex++] = (Byte)str[x];
            buffer[nIndex++] = 0x00;
            str = "Updated Controller " + _selectedLine.Node.ToString();
            for (int x = 0; x < str.Length; x++)
                buffer[nIndex++] = (Byte)str[x];
            buffer[nIndex++] = 0x00;
            str = _selectedFirmwareUpdate.ControllerStatus.ControllerType;
            for (int x = 0; x < str.Length; x++)
                buffer[nIndex++] = (Byte)str[x];
            buffer[nIndex++] = 0x00;
            str = _selectedLine.Password;
            for (int x = 0; x < str.Length; x++)
                buffer[nIndex++] = (Byte)str[x];
            buffer[nIndex++] = 0x00;
        }
        /// <summary>
        /// On serial, success means the port accepted every byte; on the modem, ModemSend's own
        /// result is returned.
        /// </summary>
        private bool SendData(byte[] dataToSend)
        {
            if (_serialPort != null)
                return (_serialPort.Send(dataToSend) == dataToSend.Length);
            else
                return ModemSend(dataToSend, dataToSend.Length);
        }


        /// <summary>
        /// Reads a reply and returns it as a packet or null. Invalid packets set result to error
        /// text and return null. A valid status reply is rebuilt as NetPacketStatus, and any other
        /// valid type is returned as a plain NetPacket.
        /// </summary>
        private NetPacket ReceiveData(ref ThreadResult result, int nLongestWait, NetData.NetCommands wantedResponse)
        {
            byte[] inBuffer = null;

            if (_serialPort != null)
            {
                do
                {
                    // Each pass can wait the full nLongestWait, so replies of other types keep the
                    // loop going past that limit; an empty read ends it and leaves an empty packet
                    // to parse.
                    WaitForReply(nLongestWait);
                    inBuffer = new byte[_serialPort.Ready()];
                    _serialPort.Recv(inBuffer, (uint)inBuffer.Length);
                    if (inBuffer.Length <= 0)
                        break;
                } 
                while (new NetPacket(inBuffer).PacketType != wantedResponse);
            }
            else
            {
                byte[] buffer = new byte[5120];
                // The wanted command goes to ModemReceive as a byte, so the filtering by type
                // happens there; a count of zero or less returns null without setting result.
                int nBytesRead =  ModemReceive(buffer, buffer.Length, nLongestWait, (byte)wantedResponse);
                if (nBytesRead > 0)
                {
                    inBuffer = new byte[nBytesRead];
                    Array.Copy(buffer, 0,inBuffer, 0, nBytesRead);
                }
                else
                    return null;
            }
            NetPacket reply = new NetPacket(inBuffer);
            if (reply == null || !reply.IsPacketValid)
            {
                result = new ThreadResultString("Error: " + reply.ErrorDescription, ThreadResultString.Action.AddNewLine);
                return null;
            }

            switch (reply.PacketType)
            {
                case (NetData.NetCommands.CommandStatus):
                    reply = new NetPacketStatus(inBuffer);
                    break;
                case (NetData.NetCommands.CommandAck):
                    break;
            }
            return reply;
        }
        /// <summary>
        /// Returns when 4096 bytes are buffered, when the count has stayed unchanged for more than
        /// 5 ms after a change, or when nMaxWait ms have passed. Bytes already buffered at entry do
        /// not start the quiet timer; only a change does.
        /// </summary>
        private void WaitForReply(int nMaxWait)
        {
            int waitTill = Environment.TickCount + nMaxWait;
            int countsReadySince = -1;
            uint nBuffered = _serialPort.Ready();

            while (Environment.TickCount < waitTill)
            {
                if (nBuffered >= 4096)
                {   // 4096 max packet
                    return;
                }
                if (_serialPort.Ready() != nBuffered)
                {
                    nBuffered = _serialPort.Ready();
                    countsReadySince = Environment.TickCount;
                }
                // Example: bytes arrive from t=0 to t=20 ms and then stop, so the method returns
                // about 6 ms after the last arrival; if nothing arrives, it polls every 1 ms until
                // the limit.
                if ((countsReadySince != -1) && ((Environment.TickCount - countsReadySince) > 5))
                {   // 5ms max bw buffer chars
                    return;
                }
                Thread.Sleep(1);
            }
        }
    }
}
