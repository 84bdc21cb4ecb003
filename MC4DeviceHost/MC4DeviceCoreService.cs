/*
 * Static front end over the shared MC4DeviceCore instance. The two connection checks open the
 * serial port with the given settings, retry the connect up to the configured count, and close the
 * port. They then validate the returned device ID, record the connection in the MRU list and
 * ConnectedDeviceInfo, and select the matching target platform. Failures are reported through
 * ErrorDialogService, and the wait indicator is shown and hidden around each step.
 * SendDeviceCommandCore connects with globally registered settings and writes one command.
 * UploadROMImageAsync sends only those blocks of a 512 KB ROM image whose device-side CRCs differ,
 * and lets its exceptions reach the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MC4CommCore;
using MC4Core;
using MC4Data_Host;
using Raize.CodeSiteLogging;
using DevExpress.Mvvm;

#pragma warning disable 1591

namespace MC4Device_Host
{
    public static class MC4DeviceCoreService
    {
        /// <summary>
        /// Assigned only after a connection check has fully succeeded.
        /// </summary>
        public static string ConnectedDeviceInfo { get; set; } = "";
        public static MC4MsgResponse_DeviceID LastDeviceID = null;

        public static MC4DeviceCore DeviceCore
        {
            get
            {
                try
                {
                    // Each access returns the current DefaultCore, so every member here works on
                    // the same shared core.
                    return MC4DeviceCore.DefaultCore;
                }
                finally { }
            }
        }

        public static void AbortCommunications()
        {
            DeviceCore.AbortCommunications();
        }

        /// <summary>
        /// True only when the protocol's flag is exactly Triggered.
        /// </summary>
        public static bool IsAbortTriggered => DeviceCore.CommProtocol.AbortFlag == AbortFlagStates.Triggered;

        public static void ResetAbort()
        {
            DeviceCore.CommProtocol.ResetAbortFlag();
        }

        /// <summary>
        /// Closes any open connection before applying the new settings, so the settings always take
        /// effect on a fresh connect. The device ID is read while connected and checked only after
        /// the port is closed again.
        /// </summary>
        public static async Task CheckDeviceConnection(SerialConnectionParams ASerialParams)
        {
            CodeSite.EnterMethod("MC4DeviceCoreService.CheckDeviceConnection");
            MC4DeviceCore MC4 = DeviceCore;
            WaitIndicatorService.ShowIndicator("Reading Device ID");
            try
            {
                if (MC4.IsConnected)
                    await MC4.DisconnectDeviceAsync();
                
                MC4.SerialParameters = ASerialParams;

                // The count is retries plus the first try. With AggregateOperationRetries = 2
                // there are 3 attempts.
                int iAttemptsRemaining = MC4.SerialParameters.AggregateOperationRetries + 1;
                int iAttemptCounter = 0;
                try
                {
                    do
                    {
                        iAttemptCounter++;
                        try
                        {
                            await MC4.ConnectToDeviceAsync(true);
                            // A successful connect leaves the retry loop at once.
                            break;
                        }
                        catch
                        {
                            iAttemptsRemaining--;
                            // No retry notice follows the first failure. With 2 retries, the
                            // second failure posts (1, 2) and the third posts (2, 2).
                            if (iAttemptCounter > 1) Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, iAttemptCounter - 1, MC4.SerialParameters.AggregateOperationRetries));
                            // After the last allowed failure the exception is rethrown to the
                            // outer handler, which reports it and closes the port.
                            if (iAttemptsRemaining == 0) throw;
                        }
                    } while (true);
                }
                catch (Exception ex)
                {
                    CodeSite.SendException(ex);
                    // The indicator is hidden while the dialog is up and shown again only for the
                    // port close that follows.
                    WaitIndicatorService.HideIndicator();
                    DeterminePortErrorAndShowDialog(ex, ASerialParams, "Unable to connect to device.", false);
                    WaitIndicatorService.ShowIndicator("Closing port");
                    await MC4.DisconnectDeviceAsync();
                    return;
                }
                // The port is also closed on success; the checks below read the DeviceIDResponse
                // already held by the core.
                await MC4.DisconnectDeviceAsync();

                // A connect that completed without storing an ID ends here with an error dialog.
                if (MC4.DeviceIDResponse == null)
                {
                    WaitIndicatorService.HideIndicator();
                    ErrorDialogService.Show("Failed to retrieve device ID.");
                    return;
                }
                // A reply from a slave address other than the one requested counts as a failure,
                // and both addresses are shown to the user.
                if (MC4.DeviceIDResponse.SlaveAddress != MC4.SerialParameters.SlaveAddress)
                {
                    WaitIndicatorService.HideIndicator();
                    string msg = string.Format("No response from Slave Address {0}.\r\n\r\n", MC4.SerialParameters.SlaveAddress) +
                                 string.Format("Encountered device at Slave Address {0}", MC4.DeviceIDResponse.SlaveAddress);
                    ErrorDialogService.Show(msg, "Error on connecting");
                    return;
                }

                // The MRU capacity is refreshed from user settings before each add, so a changed
                // setting applies to this entry.
                MRUConnectionsService.Default.MaxItemCount = UserOptionsHostService.Default.UserSettings.MRUListSize;
                MRUConnectionsService.Default.AddToMRUList(ConnectionPortType.SerialCOM,
                                                           MC4.SerialParameters.PortName,
                                                           MC4.SerialParameters.BaudRate,
                                                           MC4.SerialParameters.DataBits,
                                                           SerialConnectionParams.ParityToLetter(MC4.SerialParameters.Parity),
                                                           SerialConnectionParams.StopBitsToNumber(MC4.SerialParameters.StopBits),
                                                           MC4.SerialParameters.SlaveAddress,
                                                           MC4.DeviceIDResponse.SerialNumber1,
                                                           MC4.DeviceIDResponse.SerialNumber2);

                // SerialParameters is inserted through its own ToString formatting.
                ConnectedDeviceInfo =
                       $"Serial No. {MC4.DeviceIDResponse.SerialNumber1}" +
                       $" at Slave Address {MC4.SerialParameters.SlaveAddress} on {MC4.SerialParameters}";

                // A TargetDevice built from the product code, a fixed 1 and the register table
                // version is used only for its TargetIDString. The first supported target with an
                // equal string is selected, or null when none matches.
                TargetDevice devicetarget = new TargetDevice((uint)MC4.DeviceIDResponse.ProductCode, 1, (uint)MC4.DeviceIDResponse.RegisterTableVersion);
                TargetPlatformService.CurrentTargetDevice =
                      TargetPlatformService.Default.SupportedTargets.Where(
                                            x => x.TargetIDString == devicetarget.TargetIDString)
                                            .FirstOrDefault();
                if (TargetPlatformService.CurrentTargetDevice == null)
                {
                    WaitIndicatorService.HideIndicator();
                    ErrorDialogService.Show("No target device platform identified.");
                    return;
                }

                // The device reports firmware in thousandths, so a raw 1234 becomes 1.234.
                TargetPlatformService.CurrentTargetDevice.FirmwareVersion = (float)MC4.DeviceIDResponse.FirmwareVersion / 1000f;
                CodeSite.Send("TargetIDString [" + TargetPlatformService.CurrentTargetDevice.TargetIDString + "]");
            }
            finally
            {
                // Runs on every path, including the early returns and a rethrow, so the indicator
                // never stays up; hiding again after an early hide is harmless here.
                WaitIndicatorService.HideIndicator();
                CodeSite.ExitMethod("MC4DeviceCoreService.CheckDeviceConnection");
            }
        }

        /// <summary>
        /// Same flow as CheckDeviceConnection, with four differences. It connects through
        /// ExpressConnectToDeviceAsync, skips the slave-address comparison, takes the baud rate
        /// from the device reply, and reports failure with the generic port message.
        /// </summary>
        public static async Task CheckDeviceConnectionExpress(SerialConnectionParams ASerialParams)
        {
            CodeSite.EnterMethod("MC4DeviceCoreService.CheckDeviceConnectionExpress");
            MC4DeviceCore MC4 = DeviceCore;
            WaitIndicatorService.ShowIndicator("Searching for device...");
            try
            {
                if (MC4.IsConnected)
                    await MC4.DisconnectDeviceAsync();

                MC4.SerialParameters = ASerialParams;

                // Same retry arithmetic as CheckDeviceConnection: retries plus one attempts, with
                // a retry notice from the second failure onward.
                int iAttemptsRemaining = MC4.SerialParameters.AggregateOperationRetries + 1;
                int iAttemptCounter = 0;
                try
                {
                    do
                    {
                        iAttemptCounter++;
                        try
                        {
                            await MC4.ExpressConnectToDeviceAsync();
                            break;
                        }
                        catch
                        {
                            iAttemptsRemaining--;
                            if (iAttemptCounter > 1) Messenger.Default.Send(new CommProtocolEventMessage(CommProtocolEventMessageType.RetryStarted, iAttemptCounter - 1, MC4.SerialParameters.AggregateOperationRetries));
                            if (iAttemptsRemaining == 0) throw;
                        }
                    } while (true);
                }
                catch (Exception ex)
                {
                    CodeSite.SendException(ex);
                    WaitIndicatorService.HideIndicator();
                    DeterminePortErrorAndShowDialog(ex, ASerialParams, "Device not found using Express Connect.", true);
                    WaitIndicatorService.ShowIndicator("Closing port");
                    await MC4.DisconnectDeviceAsync();
                    return;
                }
                await MC4.DisconnectDeviceAsync();

                if (MC4.DeviceIDResponse == null)
                {
                    WaitIndicatorService.HideIndicator();
                    ErrorDialogService.Show("Failed to retrieve device ID.");
                    return;
                }

                MRUConnectionsService.Default.MaxItemCount = UserOptionsHostService.Default.UserSettings.MRUListSize;
                // The baud setting is replaced by the index the device reports as active, so the
                // MRU entry and ConnectedDeviceInfo record that rate.
                MC4.SerialParameters.SetBaudRateByIndex(MC4.DeviceIDResponse.ActiveBaud);
                MRUConnectionsService.Default.AddToMRUList(ConnectionPortType.SerialCOM,
                                                           MC4.SerialParameters.PortName,
                                                           MC4.SerialParameters.BaudRate,
                                                           MC4.SerialParameters.DataBits,
                                                           SerialConnectionParams.ParityToLetter(MC4.SerialParameters.Parity),
                                                           SerialConnectionParams.StopBitsToNumber(MC4.SerialParameters.StopBits),
                                                           MC4.SerialParameters.SlaveAddress,
                                                           MC4.DeviceIDResponse.SerialNumber1,
                                                           MC4.DeviceIDResponse.SerialNumber2);

                ConnectedDeviceInfo =
                       $"Serial No. {MC4.DeviceIDResponse.SerialNumber1}" +
                       $" at Slave Address {MC4.SerialParameters.SlaveAddress} on {MC4.SerialParameters}";

                TargetDevice devicetarget = new TargetDevice((uint)MC4.DeviceIDResponse.ProductCode, 1, (uint)MC4.DeviceIDResponse.RegisterTableVersion);
                TargetPlatformService.CurrentTargetDevice =
                      TargetPlatformService.Default.SupportedTargets.Where(
                                            x => x.TargetIDString == devicetarget.TargetIDString)
                                            .FirstOrDefault();
                if (TargetPlatformService.CurrentTargetDevice == null)
                {
                    WaitIndicatorService.HideIndicator();
                    // Unlike CheckDeviceConnection, this dialog uses the entry assembly's product
                    // name as its title.
                    ErrorDialogService.Show("No target device platform identified.", MC4AssemblyInfo.EntryAssemblyInfo.Product);
                    return;
                }

                TargetPlatformService.CurrentTargetDevice.FirmwareVersion = (float)MC4.DeviceIDResponse.FirmwareVersion / 1000f;
                CodeSite.Send("TargetIDString [" + TargetPlatformService.CurrentTargetDevice.TargetIDString + "]");
            }
            finally
            {
                WaitIndicatorService.HideIndicator();
                CodeSite.ExitMethod("MC4DeviceCoreService.CheckDeviceConnectionExpress");
            }
        }

        /// <summary>
        /// Picks a dialog by exception type and message text. The three port cases are checked in
        /// order and need an InvalidOperationException whose message contains the given phrase. Any
        /// other exception gets either the generic text or, when AIsGenericDefault is false, an
        /// attempt-count message. For example, 2 retries shows "after 3 attempts" along with the
        /// exception type.
        /// </summary>
        public static void DeterminePortErrorAndShowDialog(Exception ex, SerialConnectionParams ASerialParams, string ATopMsg, bool AIsGenericDefault)
        {
            if ((ex is InvalidOperationException) && (ex.Message.Contains("Insufficient system resources")))
            {
                ErrorDialogService.Show(ATopMsg + "\r\n\r\n" +
                                      "Unable to access " + ASerialParams.PortName + " -  there is a resource access conflict.\r\n" + 
                                      "If you are using a network serial device, the port may be occupied.",
                                      "Device not found");
            }
            else if ((ex is InvalidOperationException) && (ex.Message.Contains("is denied")))
            {
                ErrorDialogService.Show(ATopMsg + "\r\n\r\n" + 
                                      "Unable to access " + ASerialParams.PortName + " - the port is already in use.", "Device not found");
            }
            else if ((ex is InvalidOperationException) && (ex.Message.Contains("does not exist")))
            {
                ErrorDialogService.Show(ATopMsg + "\r\n\r\n" + 
                                      "Unable to access " + ASerialParams.PortName + " - the port does not exist.", "Device not found");
            }
            else
            {

                if (AIsGenericDefault)
                {
                    ErrorDialogService.Show(ATopMsg + "\r\n\r\nPlease check your settings and try again.", "Device not found");
                }
                else
                {
                    ErrorDialogService.Show(string.Format("No response from device after {0} attempts using\r\n", ASerialParams.AggregateOperationRetries + 1) + 
                                          "  " + ASerialParams.ToCOMStringAndAddress() + ".\r\n\r\nPlease check your settings and try again.\r\n\r\n" +
                                          string.Format("[Error type: {0}]", ex.GetType()) 
                                          ,
                                          "Unable to connect to device");
                }


            }

        }

        /// <summary>
        /// Uses the SerialConnectionParams registered in GlobalsRegistry and turns off packet
        /// padding and all-packets-together mode before connecting without a device-ID read. A
        /// connect failure gets the port dialog and returns false. Any later failure shows the
        /// exception and returns false. True means the command write returned without throwing.
        /// </summary>
        public static async Task<bool> SendDeviceCommandCore(MC4DeviceCommandType ACommandType, params UInt16[] args)
        {
            try
            {
                MC4DeviceCore MC4 = DeviceCore;
                SerialConnectionParams serialparams = GlobalsRegistry.Default.FindObjectByType<SerialConnectionParams>();
                MC4.SerialParameters = serialparams;
                MC4.CommProtocol.PadPacketWithZerosCount = 0;
                MC4.AllPacketsTogether = false;

                try
                {
                    await MC4.ConnectToDeviceAsync(false);
                }
                catch (Exception ex)
                {
                    // The indicator is hidden here even though this method never shows it, so a
                    // caller's indicator does not cover the dialog.
                    WaitIndicatorService.HideIndicator();
                    DeterminePortErrorAndShowDialog(ex, MC4.SerialParameters, "Unable to connect to device.", true);
                    return false;
                }
                // Up to four args become Argument2 to Argument5 of the command; more are dropped.
                MC4DevCommand command = new MC4DevCommand(ACommandType, args);
                await MC4.WriteCommandRegisters_InRetryLoop(command);
                return true;
            }
            catch (Exception ex)
            {
                ErrorDialogService.Show(ex);
                return false;
            }
        }

        /// <summary>
        /// Expects a 512 KB image whose last 8 bytes hold its length and CRC. Optionally erases the
        /// device buffer, splits the stream into one transfer block per CRC entry the device
        /// reports, and writes only the blocks whose device CRC differs. It then re-reads the CRCs
        /// and repeats, for at most three passes. Exceptions are not caught here, so they reach the
        /// caller; the finally block only logs the exit.
        /// </summary>
        public static async Task<bool> UploadROMImageAsync(MemoryStream AROMStream)
        {
            CodeSite.EnterMethod("MC4DeviceCoreService.UploadROMImageAsync");
            MC4DeviceCore MC4 = DeviceCore;
            try
            {
                // Exactly 524288 bytes (512 × 1024) is required; any other length throws before
                // anything is sent.
                if (AROMStream.Length != 524288)
                    throw new Exception("File length not 512 Kbytes");

                Stopwatch elapsedtime = new Stopwatch();
                elapsedtime.Start();

                BinaryReader br = new BinaryReader(AROMStream);
                // BinaryReader reads little-endian, so the two trailing 32-bit words are read as
                // length first, then CRC.
                AROMStream.Seek(-8, SeekOrigin.End);
                uint ROMlength = br.ReadUInt32();
                MC4.ROMCRC = br.ReadUInt32();
                // Cleared before the transfer and set again only after every block CRC matches, so
                // any exception leaves it false.
                MC4.ROMImageUploaded = false;

                CodeSite.Send(String.Format("ROMLength {0}, ROMCRC {1:X8}", ROMlength, MC4.ROMCRC));
                CodeSite.Write("ROMlength", ROMlength);
                CodeSite.Write("ROMCRC", MC4.ROMCRC.ToString("X8"));

                ProtocolProgressService.ProgressStep("MC4DeviceCoreService.UploadROMImageAsync A");
                //--- Erase Flash ROM image buffer ---
                if (MC4.EraseROMImageBuffer)
                {
                    // Runs only when the core's EraseROMImageBuffer option is set; the device
                    // reply is only logged.
                    MC4.DoCommStatus("> Erasing ROM image buffer");
                    var response = await MC4.CommProtocol.EraseROMImageBuffer();
                    CodeSite.Send(CodeSiteMsgType.Orange,string.Format("Received >> {0}", response));
                }

                MC4.PacketCRCErrorCount = 0;
                CodeSite.Write("PacketCRCErrorCount", MC4.PacketCRCErrorCount);

                //--- Read identification and CRC list ---
                MC4.DoCommStatus("> Retrieve ROM image buffer CRC list");
                // A false result is logged and reported but does not stop the upload.
                bool result = await MC4.ReadStructureAsync_ROMImageCRCList();
                if (!result)
                {
                    CodeSite.Send(CodeSiteMsgType.Red, "Error - ReadStructureAsync_ROMImageCRCList()");
                    MC4.DoCommStatus("Error - ReadStructureAsync_ROMImageCRCList()");
                }
                ProtocolProgressService.ProgressStep("MC4DeviceCoreService.UploadROMImageAsync B");

                //--- Build list of ROM blocks and CRCs ---
                MC4.DoCommStatus("> Build ROM image file transfer block list and CRC list");
                // The seek to the trailer moved the position, so the stream is rewound before
                // blocks are cut from its start.
                AROMStream.Position = 0;
                List<DAS_ROM2KTransferBlock> TransferBlockList = new List<DAS_ROM2KTransferBlock>();
                List<uint> TransferBlocksCalcCRCList = new List<uint>();

                // The number of blocks follows the device's CRC list. Each PopulateFromStream call
                // reads the next block from the current position, so block i covers the stream
                // data after block i-1.
                int maxblockindex = MC4.DASROMImageBufferCRCs.AllRegistersList.Count - 1;
                for (int i = 0; i <= maxblockindex; i++)
                {
                    DAS_ROM2KTransferBlock structure = new DAS_ROM2KTransferBlock();
                    structure.PopulateFromStream(AROMStream);
                    TransferBlockList.Add(structure);
                    TransferBlocksCalcCRCList.Add(structure.CalculateCRC());
                }
                ProtocolProgressService.ProgressStep("MC4DeviceCoreService.UploadROMImageAsync C");

                //--- Enter Setup loop until all the blocks are uploaded and verified ---
                MC4.DoCommStatus("> Determine required ROM image blocks");
                // Returns the indexes whose device CRC differs from the CRC calculated for the
                // local block.
                List<int> crcmismatchindexes = MC4.DASROMImageBufferCRCs.CheckROMImageBlockCRCs(TransferBlocksCalcCRCList);
                // The estimate assumes every block has as many packets as block 0: each mismatched
                // block gets its packets plus 4 steps, and 7 fixed steps are added. For example,
                // 10 mismatches with 16 packets gives 10 × 20 + 7 = 207. An empty CRC list leaves
                // TransferBlockList empty, and indexing it throws.
                int expectedstepcount = crcmismatchindexes.Count * (TransferBlockList[0].Packets.Count + 1 + 3) + 3 + 4;
                ProtocolProgressService.ProgressUpdateTotalSteps("MC4DeviceCore.UploadROMImageAsync", expectedstepcount);
                int loopcount = 0;
                // Passes 1 to 3 upload; entering a 4th pass throws before anything is sent.
                while (true)
                {
                    loopcount++;
                    MC4.DoCommStatus("");
                    if (loopcount > 1) MC4.DoCommStatus("Retrying");
                    if (loopcount > 3) throw new Exception("Unable to write full ROM image after 3 attempts - too many CRC errors");

                    MC4.DoCommStatus(string.Format("> Upload ROM image blocks ({0} blocks required)", crcmismatchindexes.Count));
                    //--- Send selected ROM image blocks ---                    
                    MC4.DoCommStatus("Transmitting...");
                    int currentmismatchindex = 0;
                    // Blocks are walked from the highest index down and only mismatched ones are
                    // written, with currentmismatchindex counting 1 to N for progress.
                    for (int i = maxblockindex; i >= 0; i--)
                    {
                        // Block i goes to structure ID ROMImageBlock00 + i, so the transfer
                        // IDs must be consecutive from that value.
                        MC4AccessStructureID ROMblockindex = (MC4AccessStructureID)((int)MC4AccessStructureID.ROMImageBlock00 + i);
                        if (crcmismatchindexes.Contains(i))
                        {
                            currentmismatchindex++;
                            MC4.DoCommProgress("Write 2K ROM image block", currentmismatchindex, crcmismatchindexes.Count);
                            await MC4.WriteROMImageTransferBlock_InRetryLoop(ROMblockindex, TransferBlockList[i], currentmismatchindex, crcmismatchindexes.Count);
                            ProtocolProgressService.ProgressStep("MC4DeviceCoreService.UploadROMImageAsync D");
                        }
                        else
                        {
                            continue;
                        }
                    }
                    //--- Check individual CRCs ---
                    MC4.DoCommStatus("> Retrieve ROM image buffer CRC list");
                    // The device CRCs are re-read after writing; the returned flag is not checked
                    // here.
                    await MC4.ReadStructureAsync_ROMImageCRCList();
                    MC4.DoCommStatus("> Verify ROM image blocks");
                    // Recomputed against the same local CRCs, so only blocks still wrong are sent
                    // on the next pass.
                    crcmismatchindexes = MC4.DASROMImageBufferCRCs.CheckROMImageBlockCRCs(TransferBlocksCalcCRCList);
                    ProtocolProgressService.ProgressStep("MC4DeviceCoreService.UploadROMImageAsync E");

                    //--- Can exit while loop? ---
                    if (crcmismatchindexes.Count == 0)
                    {
                        MC4.DoCommStatus("> All CRCs match - Upload successful");
                        break;
                    }
                    // The total grows by one step per remaining mismatch before the next pass.
                    ProtocolProgressService.ProgressIncTotalSteps("MC4DeviceCoreService.UploadROMImageAsync F", crcmismatchindexes.Count);
                }

                MC4.ROMImageUploaded = true;

                elapsedtime.Stop();
                MC4.DoCommStatus("");
                MC4.DoCommStatus(string.Format("> Data transfer completed in {0}", elapsedtime.Elapsed));
                return true;
            }
            finally
            {
                CodeSite.ExitMethod("MC4DeviceCoreService.UploadROMImageAsync");
            }

        }

        public static async Task<bool> UploadROMImageAsync(MemoryStream AROMStream, bool AUnused)
        {
            // The flag is ignored; this overload behaves exactly like the single-argument one.
            return await UploadROMImageAsync(AROMStream);
        }

    }
}
