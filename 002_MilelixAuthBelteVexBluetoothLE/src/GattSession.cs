/*
 * Keeps a GATT link to one Bluetooth LE device and exchanges framed packets with it: each packet
 * is a version byte, an encryption flag, a nonce, and then either AES-GCM ciphertext or plaintext.
 * The AES-GCM key comes from AesGcm.GenerateCommonEncryptKey with the distributed service UUID.
 * StartAsync picks a service by session type, finds the notify and write characteristics and
 * subscribes to notifications. Every send goes through SendDataAsync, which reconnects when
 * needed, serializes writes per device address with a named system semaphore, and registers the
 * sequence number with the send buffer so an ACK/NACK or auth status response can complete it.
 * Incoming notifications are decrypted, acknowledged where required, and turned into the public
 * events. IvFilePath must be set before any encrypted send, because each encrypted packet takes
 * its nonce from that file.
 */
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Milelix.Auth.BelteVex.Common;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// One instance per device address and session type; the sequence counter and IvFilePath are
    /// static, so they are shared by every instance in the process.
    /// </summary>
    public class GattSession : IDisposable
    {
        /// <summary>
        /// Shared by all sessions; GetInitializationVector throws InvalidOperationException while
        /// it is null, so encrypted sends fail until it is set.
        /// </summary>
        public static string IvFilePath { get; set; }

        public GattSessionType Type { get; }
        public ulong BluetoothAddress { get; }
        public event Action<GattSession> Disconnected;
        public event Action<GattSession, RegisterDeviceResponseReceivedEventArgs> RegisterDeviceResponseReceived;
        /// <summary>
        /// ReceiveStatusChangeRequest treats a missing subscriber as (false, null) and then sends
        /// no response; with several subscribers only the last handler's returned tuple is used.
        /// </summary>
        public event Func<GattSession, ScreenLockStatusChangeRequestReceivedEventArgs, (bool SendResponse, string ErrorMsg)> ScreenLockStatusChangeRequestReceived;
        public event Func<GattSession, CameraStatusChangeRequestReceivedEventArgs, (bool SendResponse, string ErrorMsg)> CameraStatusChangeRequestReceived;
        public event Action<GattSession, AuthStatusResponseReceivedEventArgs> AuthStatusResponseReceived;

        /// <summary>
        /// StartAsync chooses one of these three service UUIDs by Type; the notify and write
        /// characteristic UUIDs below are the same for all three services.
        /// </summary>
        private static Guid AutoWindowsSignInServiceUuid = Guid.Parse("BB0FC24B-0300-42FA-AE15-998E1FF0C24A");
        private static Guid DeviceRegistrationServiceUuid = Guid.Parse("BB0FC24B-83B5-42FA-AE15-998E1FF0C24A");
        private static Guid WatchingSmartphoneServiceUuid = Guid.Parse("BB0FC24B-0500-42FA-AE15-998E1FF0C24A");
        private static Guid NotifyCharacteristicUuid = Guid.Parse("110FC24B-83B5-42FA-AE15-998E1FF0C24A");
        private static Guid WriteCharacteristicUuid = Guid.Parse("000FC24B-83B5-42FA-AE15-998E1FF0C24A");

        /// <summary>
        /// Written as the first byte of every outgoing packet; DecryptPacket rejects any incoming
        /// packet whose first byte differs.
        /// </summary>
        private const byte BelteVexCommandVersion = 8;
        private const bool AllowPlaintext = true;

        private const string IvFileSemaphoreName = @"Milelix.Auth.BelteVex_IvFile";
        /// <summary>
        /// The placeholder is replaced with the 12-digit hex address, so session start and writes
        /// for the same device serialize across all instances and processes that use this name.
        /// </summary>
        private const string GattSemaphoreName = @"Milelix.Auth.BelteVex_{bluetoothaddress}";

        /// <summary>
        /// Used for both directions: EncryptPacket and NotifyReceived derive the AES key from this
        /// same UUID.
        /// </summary>
        private Guid _distributedServiceUuid = Guid.Empty;
        private const int TokenLength = 4;
        private const int NonceLength = 4;

        private Random _rand = new Random();
        private GattSendBuffer sendBuffer = new GattSendBuffer();
        /// <summary>
        /// Maps an auth status request's 4-byte nonce, read as UInt32, to that request's sequence
        /// number; the response echoes the nonce back, and the match completes the right
        /// send-buffer entry.
        /// </summary>
        private ConcurrentDictionary<uint, byte> _nonceDictionary = new ConcurrentDictionary<uint, byte>();

        /// <summary>
        /// Set only after StartGattSessionAsync fully succeeds; cleared when the GATT session
        /// closes or on Dispose, which makes the next SendDataAsync start a new session.
        /// </summary>
        private bool _isConnected;

        private GattCharacteristic _notifyCharacteristic;
        private GattCharacteristic _writeCharacteristic;
        /// <summary>
        /// When true, outgoing packets are encrypted and unencrypted incoming packets are rejected.
        /// When false, plaintext goes out with a zero-filled nonce, and encrypted incoming packets
        /// are still decrypted.
        /// </summary>
        private readonly bool _encryptFlag;

        /// <summary>
        /// Static, so sequence numbers are drawn from one counter for all sessions; starting at -1
        /// makes the first Interlocked.Increment yield 0.
        /// </summary>
        static int _sequenceNumber = -1;
        /// <summary>
        /// Set by SendRegisterDeviceRequestAsync and compared with the token echoed in a register
        /// device response.
        /// </summary>
        byte[] _token;

        public GattSession(GattSessionType gattSessionType, ulong bluetoothAddress, Guid distributedServiceUuid, bool encryptFlag = true)
        {
            Type = gattSessionType;
            BluetoothAddress = bluetoothAddress;
            _distributedServiceUuid = distributedServiceUuid;
            _encryptFlag = encryptFlag;

            // A retry resends the already encrypted bytes with the same seq, with both wait flags
            // false, so it is not added to the send buffer again and returns once the write ends;
            // Wait blocks the buffer's event thread until then.
            sendBuffer.RetryTimeElapsed += (args, data) => this.SendDataAsync(data.Seq, data.Data, false, false).Wait();
        }

        /// <summary>
        /// Returns false when the device is not found, the semaphore wait times out, the service or
        /// a characteristic is missing, or any exception occurs. The ApplicationExceptions thrown
        /// inside the try are caught below and also end in false.
        /// </summary>
        private async Task<bool> StartGattSessionAsync(Guid serviceUuid, Guid notifyCharacteristicUuid, Guid writeCharacteristicUuid)
        {
            var device = BLEDeviceUtil.GetBLEDevice(BluetoothAddress);
            if (device == null)
                return false;

            Semaphore semaphore;
            {
                // For example, address 0x1A2B3C4D5E6F gives the suffix "1a2b3c4d5e6f".
                var semaphoreName = GattSemaphoreName.Replace("{bluetoothaddress}", BluetoothAddress.ToString("x12"));
                // Opens the semaphore if another holder already created it; otherwise creates it
                // with one slot, so only one GATT operation per address runs at a time.
                if (!Semaphore.TryOpenExisting(semaphoreName, out semaphore))
                {
                    semaphore = new Semaphore(1, 1, semaphoreName);
                }
                // Waits up to 10 seconds; on timeout the handle is disposed without Release,
                // because no slot was taken.
                if (!semaphore.WaitOne(10000))
                {
                    Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (SessionStart) GATT 通信が開始できません");
                    semaphore.Dispose();
                    return false;
                }
            }
            try
            {
                // Uncached makes Windows query the device instead of using a cached service list.
                var gattServices = await device.GetGattServicesForUuidAsync(serviceUuid, BluetoothCacheMode.Uncached);
                if (!gattServices.Services.Any())
                {
                    Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (SessionStart) Services が取得できません (Status : {gattServices.Status}, ProtocolError : {gattServices.ProtocolError})");
                    return false;
                }
                // Only the first matching service is used, and the same applies to each
                // characteristic below.
                var gattService = gattServices.Services.First();

                var notifyCharacteristics = await gattService.GetCharacteristicsForUuidAsync(notifyCharacteristicUuid, BluetoothCacheMode.Uncached);
                if (!notifyCharacteristics.Characteristics.Any())
                {
                    Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (SessionStart) Notify 用の Characteristics が取得できません (Status : {notifyCharacteristics.Status}, ProtocolError : {notifyCharacteristics.ProtocolError})");
                    gattService.Dispose();
                    return false;
                }
                _notifyCharacteristic = notifyCharacteristics.Characteristics.First();

                var writeCharacteristics = await gattService.GetCharacteristicsForUuidAsync(writeCharacteristicUuid, BluetoothCacheMode.Uncached);
                if (!writeCharacteristics.Characteristics.Any())
                {
                    Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (SessionStart) Write 用の Characteristics が取得できません (Status : {writeCharacteristics.Status}, ProtocolError : {writeCharacteristics.ProtocolError})");
                    gattService.Dispose();
                    return false;
                }
                _writeCharacteristic = writeCharacteristics.Characteristics.First();

                // The notify characteristic must support notifications; otherwise the throw is
                // caught below and the method returns false.
                if (!_notifyCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    gattService.Dispose();
                    throw new ApplicationException($"[{BluetoothAddress:x12}] (SessionStart) Notify フラグが立っていません");
                }
                // Subscribing before writing the descriptor means a notification sent right after
                // enabling still reaches NotifyReceived.
                _notifyCharacteristic.ValueChanged += this.NotifyReceived;

                var gattCommunicationStatus = await _notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (gattCommunicationStatus != GattCommunicationStatus.Success)
                {
                    gattService.Dispose();
                    throw new ApplicationException($"[{BluetoothAddress:x12}] (SessionStart) Notify の登録に失敗しました");
                }

                var gattSession = gattService.Session;
                // When the system reports the GATT session closed, the connected flag is cleared,
                // so later sends reconnect, and Disconnected is raised.
                gattSession.SessionStatusChanged += (session, _) =>
                {
                    if (session.SessionStatus == GattSessionStatus.Closed)
                    {
                        this._isConnected = false;
                        this.Disconnected?.Invoke(this);
                    }
                };
                // Marked connected only after notifications are enabled and both characteristics
                // are held.
                this._isConnected = true;

                return true;
            }
            catch (Exception e)
            {
                Common.Logger.Logger.Error($"[{BluetoothAddress:x12}] (SessionStart) 通信中に例外が発生しました ({e})");
                return false;
            }
            finally
            {
                // Runs on every path after the slot was acquired, including early returns and
                // caught exceptions, so the slot for this address is always returned.
                semaphore.Release();
                semaphore.Dispose();
            }
        }

        /// <summary>
        /// Any session type without a service UUID here throws InvalidOperationException.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            switch (Type)
            {
                case GattSessionType.AutoWindowsSignIn:
                    return await StartGattSessionAsync(AutoWindowsSignInServiceUuid, NotifyCharacteristicUuid, WriteCharacteristicUuid);

                case GattSessionType.DeviceRegistration:
                    return await StartGattSessionAsync(DeviceRegistrationServiceUuid, NotifyCharacteristicUuid, WriteCharacteristicUuid);

                case GattSessionType.WatchingSmartphone:
                    return await StartGattSessionAsync(WatchingSmartphoneServiceUuid, NotifyCharacteristicUuid, WriteCharacteristicUuid);

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException before a session has started; otherwise returns true
        /// when the negotiated MaxPduSize is anything other than 23.
        /// </summary>
        public bool CheckPduSize()
        {
            if (!this._isConnected)
            {
                throw new InvalidOperationException("セッションが開始されていません");
            }
            return _notifyCharacteristic.Service.Session.MaxPduSize != 23;
        }

        #region データ受信

        /// <summary>
        /// Reads 16 bytes; with fewer, it logs and returns Guid.Empty. The map reverses bytes 0-3
        /// and swaps 4-5 and 6-7 because Guid(byte[]) reads its first three fields little-endian;
        /// wire bytes 11 22 33 44 55 66 77 88 … become the Guid 11223344-5566-7788-….
        /// </summary>
        private Guid ReadGuid(BinaryReader reader)
        {
            var buffer = reader.ReadBytes(16);
            if (buffer.Length < 16)
            {
                Common.Logger.Logger.Warning($"取得したデータが短すぎます ({buffer.Length} bytes)");
                return Guid.Empty;
            }
            var temp = new byte[16];
            var map = new[] { 3, 2, 1, 0, 5, 4, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15 };
            for (var i = 0; i < map.Length; i++)
            {
                temp[map[i]] = buffer[i];
            }
            return new Guid(temp);
        }

        /// <summary>
        /// Reads a 4-byte big-endian count of Unix seconds and reverses it for BitConverter on a
        /// little-endian host; bytes 00 00 00 3C give 60 seconds after the epoch, returned as local
        /// time. Fewer than 4 bytes gives DateTimeOffset.MinValue.
        /// </summary>
        private DateTimeOffset ReadTimestamp(BinaryReader reader)
        {
            var buffer = reader.ReadBytes(4);
            Array.Reverse(buffer);
            if (buffer.Length < 4)
            {
                Common.Logger.Logger.Warning($"取得したデータが短すぎます ({buffer.Length} bytes)");
                return DateTimeOffset.MinValue;
            }
            return DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(buffer, 0)).LocalDateTime;
        }

        /// <summary>
        /// Decrypts on the notification thread, then hands the plaintext to a thread-pool task,
        /// because ReceiveData blocks while it sends ACKs and responses. A packet that fails the
        /// version, flag or decryption checks is logged and dropped.
        /// </summary>
        private void NotifyReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] plaintext;
            try
            {
                var buffer = args.CharacteristicValue.ToArray();
                plaintext = DecryptPacket(buffer, this._distributedServiceUuid);
                Task.Run(() => this.ReceiveData(plaintext));
            }
            catch (Exception e)
            {
                Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (Notify) データ取得時にエラーが発生しました ({e})");
            }
        }

        /// <summary>
        /// The plaintext layout is [seq][event number][payload...]. Exceptions from short or
        /// malformed payloads in any handler below are caught here and logged.
        /// </summary>
        private void ReceiveData(byte[] plaintext)
        {
            try
            {
                var seq = plaintext[0];
                var eventNumber = plaintext[1];
                var payload = plaintext.Skip(2).ToArray();

                // ACKs are not acknowledged, because that would loop, and auth status responses
                // complete their request through the nonce instead; every other event, including
                // unknown ones, is ACKed with the peer's seq before it is handled.
                if (eventNumber != (byte)ReportEventType.AckNack && eventNumber != (byte)ReportEventType.AuthStatusResponse)
                {
                    this.SendAckAsync(seq).Wait();
                }

                // Unknown event numbers have already been ACKed above and are otherwise ignored.
                switch (eventNumber)
                {
                    case (byte)ReportEventType.AckNack:
                        this.ReceiveAckNack(payload);
                        break;

                    case (byte)ReportEventType.RegisterDeviceResponse:
                        this.ReceiveRegisterDeviceResponse(payload);
                        break;

                    case (byte)ReportEventType.StatusChangeRequest:
                        this.ReceiveStatusChangeRequest(payload);
                        break;

                    case (byte)ReportEventType.AuthStatusResponse:
                        this.ReceiveAuthStatusResponse(payload);
                        break;
                }
            }
            catch (Exception e)
            {
                Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (Notify) データ取得時にエラーが発生しました ({e})");
            }
        }

        /// <summary>
        /// The payload is [result type][related seq][error code]; 0x01 means success and any other
        /// value means error. The result completes the send-buffer entry of the packet with that
        /// seq.
        /// </summary>
        void ReceiveAckNack(byte[] payload)
        {
            var reader = new BinaryReader(new MemoryStream(payload));
            var resultType = reader.ReadByte();
            var relatedSeq = reader.ReadByte();
            var errorCode = reader.ReadByte();

            sendBuffer.SetResult(
                relatedSeq,
                new GattWriteReportResult
                {
                    ResultType = resultType == 0x01 ? GattWriteReportResultTypes.Success : GattWriteReportResultTypes.Error,
                    ErrorCode = errorCode
                });
        }

        /// <summary>
        /// The payload is [permit flag][token][user UUID][timestamp], with the UUID and timestamp
        /// present only when permitted. A response whose token differs from the stored one is
        /// dropped without raising the event.
        /// </summary>
        void ReceiveRegisterDeviceResponse(byte[] payload)
        {
            var token = _token != null && _token.Length > 0 ? _token : new byte[TokenLength];
            var reader = new BinaryReader(new MemoryStream(payload));

            var permitFlag = reader.ReadByte() == 0x01;
            if (!reader.ReadBytes(TokenLength).SequenceEqual(token))
                return;

            if (!permitFlag)
            {
                RegisterDeviceResponseReceived?.Invoke(
                    this,
                    new RegisterDeviceResponseReceivedEventArgs
                    { PermitFlag = false });
            }
            else
            {
                var userUuid = ReadGuid(reader);
                var timestamp = ReadTimestamp(reader);

                RegisterDeviceResponseReceived?.Invoke(
                    this,
                    new RegisterDeviceResponseReceivedEventArgs
                    {
                        PermitFlag = permitFlag,
                        Token = _token,
                        UserUuid = userUuid,
                        Timestamp = timestamp
                    });
            }
        }

        /// <summary>
        /// The payload is [status number][UTF-8 JSON]. The handler for that status returns whether
        /// to answer and an optional error message; an unknown status number always gets an error
        /// response.
        /// </summary>
        private void ReceiveStatusChangeRequest(byte[] payload)
        {
            //状態番号とペイロード分割
            var statusNumber = payload[0];
            var message = payload.Skip(1).ToArray();

            string jsonString = null;

            try
            {
                //UTF-8文字列デコード
                jsonString = Encoding.UTF8.GetString(message);

                //JSONデコード
                bool result;
                string errorMsg;
                switch (statusNumber)
                {
                    case (byte)StatusChangeType.ScreenLockStatus:
                        var screenLockRequest = JsonConvert.DeserializeObject<ScreenLockStatusChangeRequestReceivedEventArgs>(jsonString);
                        (result, errorMsg) = ScreenLockStatusChangeRequestReceived?.Invoke(this, screenLockRequest) ?? (false, null);
                        break;

                    case (byte)StatusChangeType.CameraStatus:
                        // Deserialization failures throw JsonException, which the catch below
                        // logs; in that case no response is sent.
                        var cameraRequest = JsonConvert.DeserializeObject<CameraStatusChangeRequestReceivedEventArgs>(jsonString);
                        (result, errorMsg) = CameraStatusChangeRequestReceived?.Invoke(this, cameraRequest) ?? (false, null);
                        break;

                    default:
                        result = true;
                        errorMsg = "状態番号が不正です";
                        break;
                }

                //変更要求応答送信
                if (result)
                {
                    // With no error message the original JSON is echoed back; otherwise an error
                    // object is sent. For example, status byte S with errorMsg "busy" sends [S]
                    // followed by {"error":"busy"}.
                    byte[] response = string.IsNullOrWhiteSpace(errorMsg) ? message : Encoding.UTF8.GetBytes("{\"error\":\"" + errorMsg + "\"}");
                    // .Result blocks this receive task until SendReportAsync returns, including
                    // the wait on the send buffer for the peer's ACK.
                    _ = this.SendReportAsync((byte)ReportEventType.StatusChangeResponse, new[] { statusNumber }.Concat(response).ToArray()).Result;
                }
            }
            catch (ArgumentException)
            {
                Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] UTF-8 文字列に変換できません (状態番号 : {statusNumber:x2}, 変更内容 : {message.Join(" ")})");
            }
            catch (JsonException)
            {
                Common.Logger.Logger.Error($"[{BluetoothAddress:x12}] JSON の読み込みに失敗しました (状態番号 : {statusNumber:x2}, 変更内容 : \"{jsonString.Replace("\"", "\\\"")}\")");
            }
        }

        /// <summary>
        /// The payload is [16-byte user UUID][flags, bit 0 = allow auto login][4-byte nonce]. A
        /// nonce that is unknown or was already used is ignored, so a duplicate response raises
        /// nothing.
        /// </summary>
        void ReceiveAuthStatusResponse(byte[] payload)
        {
            var reader = new BinaryReader(new MemoryStream(payload));

            var userUuid = this.ReadGuid(reader);
            var allowAutoLogin = (reader.ReadByte() & 0x01) != 0x00;

            var nonce = reader.ReadBytes(NonceLength);
            // BitConverter uses host byte order here and in SendAuthStatusRequestAsync, so the
            // keys match when the peer echoes the nonce bytes unchanged. Removing the entry makes
            // each nonce usable once.
            if (!_nonceDictionary.TryRemove(BitConverter.ToUInt32(nonce, 0), out byte seq))
            {
                return;
            }

            this.AuthStatusResponseReceived?.Invoke(
                this,
                new AuthStatusResponseReceivedEventArgs
                {
                    AllowAutoLogin = allowAutoLogin,
                    UserUuid = userUuid
                });

            // Completes the request's send-buffer entry as Success, because an auth status
            // response is never ACKed and serves as the reply.
            this.sendBuffer.SetResult(
                seq,
                new GattWriteReportResult
                {
                    ResultType = GattWriteReportResultTypes.Success
                });
        }

        #endregion

        /// <summary>
        /// Returns TokenLength bytes from the cryptographic RNG; the caller passes them to
        /// SendRegisterDeviceRequestAsync.
        /// </summary>
        public static byte[] GenerateTokenForRegisterDevice()
        {
            var token = new byte[TokenLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(token);
            }

            return token;
        }

        /// <summary>
        /// Keeps only the low byte, so sequence numbers wrap: a counter value of 256 gives 0. Int
        /// overflow of the counter also keeps the low byte cycling.
        /// </summary>
        private byte NextSequenceNumber()
        {
            return (byte)(Interlocked.Increment(ref _sequenceNumber) & 0xFF);
        }
        /// <summary>
        /// Starts a session if none is active, writes under the per-address semaphore, and then
        /// either waits on the send buffer for the result of seq or, when both flags are false,
        /// returns Success as soon as the write succeeds. A semaphore timeout returns Timeout;
        /// write failures and exceptions return Error.
        /// </summary>
        private async Task<GattWriteReportResult> SendDataAsync(byte seq, byte[] data, bool waitAck = true, bool waitNack = true)
        {
            if (!_isConnected && !await this.StartAsync())
            {
                Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (Write) GATT Session を開始できません");
                return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Error };
            }

            Semaphore semaphore;
            {
                var semaphoreName = GattSemaphoreName.Replace("{bluetoothaddress}", BluetoothAddress.ToString("x12"));
                if (!Semaphore.TryOpenExisting(semaphoreName, out semaphore))
                {
                    semaphore = new Semaphore(1, 1, semaphoreName);
                }
                if (!semaphore.WaitOne(10000))
                {
                    Common.Logger.Logger.Warning($"[{BluetoothAddress:x12}] (Write) Semaphore が取得できません");
                    semaphore.Dispose();
                    return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Timeout };
                }
            }
            try
            {
                if (waitAck || waitNack)
                {
                    // The entry is registered before the write, so an ACK that arrives right after
                    // the write already finds it.
                    sendBuffer.Add(seq, seq, data, waitAck);
                }
                var status = await _writeCharacteristic.WriteValueAsync(data.AsBuffer());
                if (status != GattCommunicationStatus.Success)
                {
                    return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Error };
                }
            }
            catch (Exception e)
            {
                Common.Logger.Logger.Error($"[{BluetoothAddress:x12}] (Write) 通信中に例外が発生しました ({e})");
                return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Error };
            }
            finally
            {
                semaphore.Release();
                semaphore.Dispose();
            }

            // The wait happens after the semaphore is released, so other writes to this device,
            // such as the ACKs ReceiveData sends, can proceed while this call waits for its reply.
            return (waitAck || waitNack) ? await sendBuffer.WaitAsync(seq) : new GattWriteReportResult {ResultType = GattWriteReportResultTypes.Success };
        }

        /// <summary>
        /// Stores the token for matching the response and sends
        /// [seq][RegisterDeviceRequest][token][name length][name]. The UTF-8 name is cut to 255
        /// bytes so its length fits in one byte; a 300-byte name is sent as 255 bytes with length
        /// 0xFF.
        /// </summary>
        public async Task<GattWriteReportResult> SendRegisterDeviceRequestAsync(byte[] token, string pcDeviceName)
        {
            _token = token;
            var seq = NextSequenceNumber();

            var pcDeviceNameUtf8 = Encoding.UTF8.GetBytes(pcDeviceName).Take(255).ToArray();

            byte[] encryptedPacket = EncryptPacket(
                new[] { seq, (byte)ControlEventType.RegisterDeviceRequest }
                .Concat(_token)
                .Concat(new[] { (byte)pcDeviceNameUtf8.Length })
                .Concat(pcDeviceNameUtf8)
                .ToArray());
            if (encryptedPacket == null)
            {
                return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Error };
            }

            return await this.SendDataAsync(seq, encryptedPacket);
        }

        /// <summary>
        /// Sends [seq][AuthStatusRequest][token][nonce] after registering the nonce-to-seq mapping.
        /// waitAck is false, but waitNack stays true, so the call still waits on the send buffer
        /// until ReceiveAuthStatusResponse or a NACK completes it. A nonce already in the
        /// dictionary keeps its earlier seq.
        /// </summary>
        public async Task<GattWriteReportResult> SendAuthStatusRequestAsync(byte[] token)
        {
            var seq = NextSequenceNumber();
            var nonce = new byte[NonceLength];
            _rand.NextBytes(nonce);
            _ = _nonceDictionary.TryAdd(BitConverter.ToUInt32(nonce, 0), seq);

            byte[] encryptedPacket = EncryptPacket(
                new[] { seq, (byte)ReportEventType.AuthStatusRequest }
                .Concat(token)
                .Concat(nonce)
                .ToArray());
            if (encryptedPacket == null)
            {
                return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Error };
            }

            return await this.SendDataAsync(seq, encryptedPacket, false);
        }

        //ステータス通知
        //内部向けのみ。
        internal async Task<GattWriteReportResult> SendReportAsync(byte eventNumber, byte[] payload = null)
        {
            // Builds [seq][event number][payload]; a null payload gives a two-byte body. The call
            // waits for the peer's ACK.
            var seq = NextSequenceNumber();

            byte[] encryptedPacket = EncryptPacket(
                new[] { seq, eventNumber }
                .Concat(payload ?? new byte[0])
                .ToArray());

            if (encryptedPacket == null)
            {
                return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Error };
            }

            return await this.SendDataAsync(seq, encryptedPacket);
        }

        /// <summary>
        /// Builds [new seq][AckNack][0x01][acked seq][error 0], the same layout ReceiveAckNack
        /// parses. It is sent without waiting, because ACKs get no reply.
        /// </summary>
        public async Task<GattWriteReportResult> SendAckAsync(byte seq)
        {
            var dataSeq = NextSequenceNumber();
            byte[] encryptedPacket = EncryptPacket(new[] { dataSeq, (byte)ReportEventType.AckNack, (byte)0x01, seq, (byte)0 });
            if (encryptedPacket == null)
            {
                return new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Error };
            }

            return await this.SendDataAsync(dataSeq, encryptedPacket, false, false);
        }

        /// <summary>
        /// Sends a report with no payload and waits for the peer's ACK.
        /// </summary>
        public Task<GattWriteReportResult> SendRegisterDeviceCompletion()
        {
            return this.SendReportAsync((byte)ReportEventType.RegisterDeviceCompletion, null);
        }

        /// <summary>
        /// Sends a report with no payload and waits for the peer's ACK.
        /// </summary>
        public Task<GattWriteReportResult> SendWindowsLoginSuccess()
        {
            return this.SendReportAsync((byte)ReportEventType.WindowsLoginSuccess, null);
        }

        #region IDisposable Support

        /// <summary>
        /// Clears the connected flag and disposes the GATT service behind the notify
        /// characteristic; exceptions are logged, not rethrown.
        /// </summary>
        public void Dispose()
        {
            this._isConnected = false;
            try
            {
                this._notifyCharacteristic?.Service.Dispose();
            }
            catch (Exception e)
            {
                Common.Logger.Logger.Error($"[{this.BluetoothAddress:x12}] セッション解放中に例外が発生しました ({e})");
            }
        }
        #endregion

        #region ヘルパー
        /// <summary>
        /// Reads the last IV from IvFilePath, or generates a random nonce when the file does not
        /// exist, advances it with AesGcm.IncrementNonce, and saves it before returning it. A
        /// machine-wide semaphore guards the read-advance-write, so sessions in any process sharing
        /// the file take distinct values in turn. A 10-second timeout throws IOException.
        /// </summary>
        byte[] GetInitializationVector()
        {
            if (IvFilePath == null)
            {
                throw new InvalidOperationException("IvFilePath が設定されていません");
            }

            Semaphore semaphore;
            if (!Semaphore.TryOpenExisting(IvFileSemaphoreName, out semaphore))
            {
                semaphore = new Semaphore(1, 1, IvFileSemaphoreName);
            }
            if (!semaphore.WaitOne(10000))
            {
                semaphore.Dispose();
                throw new IOException($"IvFilePath を開けません ({IvFilePath})");
            }
            try
            {
                var iv = File.Exists(IvFilePath) ? File.ReadAllBytes(IvFilePath) : AesGcm.GenerateRandomNonce();
                AesGcm.IncrementNonce(iv);
                File.WriteAllBytes(IvFilePath, iv);
                return iv;
            }
            finally
            {
                semaphore.Release();
                semaphore.Dispose();
            }
        }

        /// <summary>
        /// Output is [version][flag 0x01 or 0x00][nonce of NonceBitSize/8 bytes][ciphertext or
        /// plaintext], so the header is always 2 + NonceBitSize/8 bytes.
        /// </summary>
        private byte[] EncryptPacket(byte[] plaintext)
        {
            var memoryStream = new MemoryStream();
            var writer = new BinaryWriter(memoryStream);

            writer.Write(BelteVexCommandVersion);
            writer.Write((byte)(this._encryptFlag ? 0x01 : 0x00));

            // Unencrypted packets still carry a zero-filled nonce, so the layout stays fixed and
            // DecryptPacket can skip a field of known length.
            var nonce = this._encryptFlag ? GetInitializationVector() : Enumerable.Repeat((byte)0x00, AesGcm.NonceBitSize / 8).ToArray();
            writer.Write(nonce);

            if (this._encryptFlag)
            {
                // The key is derived again on each call from the distributed service UUID passed
                // at construction.
                var key = AesGcm.GenerateCommonEncryptKey(this._distributedServiceUuid);
                var ciphertext = AesGcm.EncryptAesGcm(plaintext, key, nonce);
                writer.Write(ciphertext);
                return memoryStream.ToArray();
            }
            else
            {
                writer.Write(plaintext);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Reverses EncryptPacket. It throws on a version mismatch, and on an unencrypted packet
        /// when this session encrypts; everything after the nonce is treated as ciphertext.
        /// Decryption failures are logged and rethrown to NotifyReceived, which drops the packet.
        /// </summary>
        private byte[] DecryptPacket(byte[] data, Guid distributedServiceUuid)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            var version = reader.ReadByte();
            if (version != BelteVexCommandVersion)
            {
                throw new InvalidOperationException($"コマンドバージョンが異なります ({version:x2})");
            }

            var encryptionFlag = (reader.ReadByte() & 0x01) == 0x01;
            if (!encryptionFlag && this._encryptFlag)
            {
                throw new InvalidOperationException("暗号化されていないパケットは受け付けません");
            }
            var nonce = reader.ReadBytes(AesGcm.NonceBitSize / 8);

            // Takes all remaining bytes after the nonce.
            var ciphertext = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
            byte[] plaintext;

            if (encryptionFlag)
            {
                var key = AesGcm.GenerateCommonEncryptKey(distributedServiceUuid);
                try
                {
                    plaintext = AesGcm.DecryptAesGcm(ciphertext, key, nonce);
                }
                catch (Exception)
                {
                    Common.Logger.Logger.Warning("AES-256-GCM の復号に失敗しました");
                    throw;
                }
            }
            else
            {
                return ciphertext;
            }
            return plaintext;
        }

        #endregion
    }
}
