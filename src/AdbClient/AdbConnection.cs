/*
 * Runs one shell command on a device over TCP using ADB message framing and returns its output as
 * text. RunCommand first loads or creates an RSA key through the loadKey and saveKey delegates. It
 * then connects with a timeout and calls Handshake until the device sends its own connect message.
 * After that, ExecuteShell opens one stream and collects write payloads until the device closes
 * it. Every message passes through WriteMessage and ReadMessage, which frame a 24-byte
 * little-endian header plus a payload. Socket and IO errors raised during connection and messaging
 * are turned into AdbException with an AdbFailure category.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using CleanShieldTV;
using Resources;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace AdbClient
{
    internal sealed class AdbConnection
    {
        /// <summary>
        /// Decoded message holding the header's command and two arguments plus the payload. The
        /// length and magic words are checked in ReadMessage and not kept.
        /// </summary>
        private sealed class AdbMessage
        {
            internal uint Command;

            internal uint Arg0;

            internal uint Arg1;

            internal byte[] Payload;
        }

        internal const int DefaultPort = 5555;

        /// <summary>
        /// Static so that concurrent callers in the process serialize key loading and generation,
        /// even across separate instances.
        /// </summary>
        private static readonly object KeyLock = new object();

        /// <summary>
        /// Fixed bytes that SignToken places before the device's token. The signed block is this
        /// prefix followed by the token exactly as received.
        /// </summary>
        private static readonly byte[] Sha1DigestInfoPrefix = new byte[15]
        {
            48,
            33,
            48,
            9,
            6,
            5,
            43,
            14,
            3,
            2,
            26,
            5,
            0,
            4,
            20
        };

        /// <summary>
        /// Returns the stored key as base64 of a DER private key info. Null, empty or whitespace
        /// means there is no key yet and one is generated.
        /// </summary>
        private readonly Func<string> loadKey;

        /// <summary>
        /// Receives base64 of a newly generated key so that later calls load and present the same
        /// key.
        /// </summary>
        private readonly Action<string> saveKey;

        /// <summary>
        /// Text appended after the public key blob that Handshake sends when asking for approval.
        /// </summary>
        private readonly string identity;

        /// <summary>
        /// Read timeout that replaces IoTimeoutMs once the public key has been sent. It lasts for
        /// the rest of the handshake.
        /// </summary>
        private readonly int approvalTimeoutMs;

        /// <summary>
        /// Header command codes. The header's last word is each code XORed with all ones, and
        /// ReadMessage checks that pairing.
        /// </summary>
        private const uint CommandConnect = 1314410051u;

        private const uint CommandAuth = 1213486401u;

        private const uint CommandOpen = 1313165391u;

        private const uint CommandOkay = 1497451343u;

        private const uint CommandClose = 1163086915u;

        private const uint CommandWrite = 1163154007u;

        private const uint CommandStartTls = 1397511251u;

        /// <summary>
        /// The only local stream id. It is sent as arg0 of open, okay and close in ExecuteShell.
        /// </summary>
        private const uint LocalId = 1u;

        /// <summary>
        /// AuthSignature and AuthRsaPublicKey are arg0 values of outgoing auth messages. AuthToken
        /// is the arg0 that every incoming auth message must carry.
        /// </summary>
        private const uint AuthSignature = 2u;

        private const uint AuthRsaPublicKey = 3u;

        /// <summary>
        /// ProtocolVersion and MaxPayload are sent only as the connect message's arguments.
        /// ReadMessage applies its own 1048576-byte limit to incoming payloads.
        /// </summary>
        private const uint ProtocolVersion = 16777216u;

        private const uint MaxPayload = 4096u;

        private const uint AuthToken = 1u;

        /// <summary>
        /// Cap on the total shell output held in memory: 524288 bytes, that is 512 KiB.
        /// </summary>
        private const int MaxOutputBytes = 524288;

        private const int ConnectTimeoutMs = 6000;

        private const int IoTimeoutMs = 8000;

        internal const int DefaultApprovalTimeoutMs = 60000;

        internal AdbConnection(Func<string> loadKey, Action<string> saveKey, string identity, int approvalTimeoutMs = DefaultApprovalTimeoutMs)
        {
            this.loadKey = loadKey;
            this.saveKey = saveKey;
            this.identity = identity;
            this.approvalTimeoutMs = approvalTimeoutMs;
        }

        /// <summary>
        /// Returns the shell output decoded as UTF-8. approvalRequested reports whether the public
        /// key was offered to the device. When allowApprovalPrompt is false, a rejected signature
        /// fails with NeedsApproval instead of prompting. The client is closed in finally on
        /// success and failure alike, and errors from closing are ignored.
        /// </summary>
        internal string RunCommand(string host, int port, string command, bool allowApprovalPrompt, out bool approvalRequested)
        {
            approvalRequested = false;
            RsaPrivateCrtKeyParameters adbKey = GetOrCreateKey();
            TcpClient client = null;
            bool handshakeDone = false;
            try
            {
                client = Connect(host, port);
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = IoTimeoutMs;
                stream.WriteTimeout = IoTimeoutMs;
                Handshake(stream, adbKey, allowApprovalPrompt, ref approvalRequested, out var _);
                // Set before the shell runs so that a timeout during command output is reported as
                // Unreachable, not mistaken for a missed approval.
                handshakeDone = true;
                // Handshake may have raised the timeout to approvalTimeoutMs, so it is reset
                // before the shell to keep output reads on the shorter limit.
                stream.ReadTimeout = IoTimeoutMs;
                return ExecuteShell(stream, command);
            }
            catch (AdbException)
            {
                throw;
            }
            catch (SocketException ex)
            {
                // Covers refused or failed connections raised from EndConnect. A connect timeout
                // is already an AdbException from Connect.
                throw new AdbException(AdbFailure.Unreachable, StringTable.CachedString135() + ex.Message);
            }
            catch (IOException ex)
            {
                // A read timeout after the public key was sent and before the device's answer is
                // taken as the user not accepting the prompt in time, not as a network failure.
                if (approvalRequested && !handshakeDone)
                    throw new AdbException(AdbFailure.NotApproved, StringTable.CachedString136());
                throw new AdbException(AdbFailure.Unreachable, StringTable.CachedString137() + ex.Message);
            }
            finally
            {
                if (client != null)
                {
                    try
                    {
                        client.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sends connect, then reacts to each reply. The first token is signed. A second token
        /// means the signature was refused, so the public key is sent if allowed. A third token
        /// after the key means the device did not approve and throws NotApproved. A connect reply
        /// at any point ends the handshake. approvalRequested starts false from RunCommand. The
        /// gotResponse value is discarded by the caller.
        /// </summary>
        private void Handshake(Stream stream, RsaPrivateCrtKeyParameters key, bool allowApprovalPrompt, ref bool approvalRequested, out bool gotResponse)
        {
            gotResponse = false;
            WriteMessage(stream, CommandConnect, ProtocolVersion, MaxPayload, Encoding.ASCII.GetBytes(StringTable.CachedString138()));
            bool signatureSent = false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                AdbMessage message = ReadMessage(stream);
                gotResponse = true;
                // The device accepted the connection; its connect payload is ignored.
                if (message.Command == CommandConnect)
                    return;
                if (message.Command == CommandStartTls)
                    throw new AdbException(AdbFailure.Protocol, StringTable.CachedString139());
                // Only auth messages carrying a token are handled here; anything else is a
                // Protocol failure.
                if (message.Command != CommandAuth || message.Arg0 != AuthToken)
                    throw new AdbException(AdbFailure.Protocol, StringTable.CachedString140());
                if (!signatureSent)
                {
                    signatureSent = true;
                    WriteMessage(stream, CommandAuth, AuthSignature, 0u, SignToken(key, message.Payload));
                    continue;
                }
                if (approvalRequested)
                    throw new AdbException(AdbFailure.NotApproved, StringTable.CachedString141());
                if (!allowApprovalPrompt)
                    throw new AdbException(AdbFailure.NeedsApproval, StringTable.CachedString142());
                approvalRequested = true;
                // A person approving on the device needs longer than IoTimeoutMs. If this longer
                // read times out, RunCommand maps the IOException to NotApproved.
                if (stream.CanTimeout)
                    stream.ReadTimeout = approvalTimeoutMs;
                WriteMessage(stream, CommandAuth, AuthRsaPublicKey, 0u, Encoding.ASCII.GetBytes(BuildPublicKey(key, identity) + StringTable.CachedString143()));
            }
            throw new AdbException(AdbFailure.Protocol, StringTable.CachedString144());
        }

        /// <summary>
        /// Opens one stream whose payload is the command between two fixed strings. Okay messages
        /// record the device's stream id. Each write is appended to the buffer and acknowledged.
        /// The first message of any other kind ends the loop: close returns the output, and
        /// anything else throws Protocol.
        /// </summary>
        private static string ExecuteShell(Stream stream, string command)
        {
            WriteMessage(stream, CommandOpen, LocalId, 0u, Encoding.UTF8.GetBytes(StringTable.CachedString145() + command + StringTable.CachedString143()));
            MemoryStream memoryStream = new MemoryStream();
            uint remoteId = 0u;
            AdbMessage message;
            while (true)
            {
                message = ReadMessage(stream);
                if (message.Command == CommandOkay)
                {
                    // The device's stream id arrives as arg0 and is echoed as arg1 in
                    // acknowledgements and the final close.
                    remoteId = message.Arg0;
                    continue;
                }
                if (message.Command != CommandWrite)
                    break;
                remoteId = message.Arg0;
                // Checked before appending. Example: 522000 bytes held plus a 4096-byte chunk
                // gives 526096, which exceeds 524288 and throws.
                if (memoryStream.Length + message.Payload.Length > MaxOutputBytes)
                    throw new AdbException(AdbFailure.Protocol, StringTable.CachedString146());
                memoryStream.Write(message.Payload, 0, message.Payload.Length);
                // Each write is acknowledged with an okay carrying both stream ids.
                WriteMessage(stream, CommandOkay, LocalId, remoteId, null);
            }
            if (message.Command == CommandClose)
            {
                // Uses the id from the device's close, falling back to the last recorded remoteId
                // when that is zero.
                WriteMessage(stream, CommandClose, LocalId, (message.Arg0 != 0) ? message.Arg0 : remoteId, null);
                // Decoded once at the end so that a UTF-8 character split across two writes is
                // joined before decoding.
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            throw new AdbException(AdbFailure.Protocol, StringTable.CachedString147());
        }

        /// <summary>
        /// BeginConnect plus WaitOne enforces the 6-second connect limit that TcpClient lacks. On
        /// timeout or any error, the client is closed before the original exception is rethrown, so
        /// callers only ever receive a connected client.
        /// </summary>
        private static TcpClient Connect(string host, int port)
        {
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult connecting = client.BeginConnect(host, port, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    throw new AdbException(AdbFailure.Unreachable, StringTable.CachedString148() + port + StringTable.CachedString149());
                client.EndConnect(connecting);
                // Disables Nagle batching so each small message is sent at once.
                client.NoDelay = true;
                return client;
            }
            catch (Exception)
            {
                try
                {
                    client.Close();
                }
                catch (Exception)
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Header words in order are command, arg0, arg1, payload length, checksum and magic. The
        /// checksum is the byte sum of the payload, wrapping at 2^32; for example, payload {1, 2,
        /// 255} gives 258. A null payload is sent as empty, with length and checksum 0. The whole
        /// message goes out in one Write and is then flushed.
        /// </summary>
        private static void WriteMessage(Stream stream, uint command, uint arg0, uint arg1, byte[] payload)
        {
            payload = payload ?? new byte[0];
            uint checksum = 0u;
            foreach (byte value in payload) checksum += value;

            // checked turns a length overflow near int.MaxValue into OverflowException instead of
            // a negative array size.
            byte[] message = new byte[checked(24 + payload.Length)];
            WriteUInt32(message, 0, command);
            WriteUInt32(message, 4, arg0);
            WriteUInt32(message, 8, arg1);
            WriteUInt32(message, 12, (uint)payload.Length);
            WriteUInt32(message, 16, checksum);
            WriteUInt32(message, 20, command ^ uint.MaxValue);
            Buffer.BlockCopy(payload, 0, message, 24, payload.Length);
            stream.Write(message, 0, message.Length);
            stream.Flush();
        }

        /// <summary>
        /// Only the magic word and the 1048576-byte length limit are validated. The word at offset
        /// 16 is read past.
        /// </summary>
        private static AdbMessage ReadMessage(Stream stream)
        {
            byte[] header = ReadExactly(stream, 24);
            AdbMessage message = new AdbMessage();
            message.Command = BitConverter.ToUInt32(header, 0);
            message.Arg0 = BitConverter.ToUInt32(header, 4);
            message.Arg1 = BitConverter.ToUInt32(header, 8);
            uint length = BitConverter.ToUInt32(header, 12);
            if (BitConverter.ToUInt32(header, 20) != (message.Command ^ uint.MaxValue) || length > 1048576)
                throw new AdbException(AdbFailure.Protocol, StringTable.CachedString150());
            // length is at most 1048576 here, so the int cast keeps its value.
            message.Payload = ReadExactly(stream, (int)length);
            return message;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so it loops until count bytes arrive.
        /// A return of 0 means the peer closed, and the resulting EndOfStreamException is an
        /// IOException that RunCommand maps.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException(StringTable.CachedString151());
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Little-endian write; for example, 0x01020304 becomes the bytes 04 03 02 01.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// The whole load-or-create runs under KeyLock so two callers cannot both generate and save
        /// different keys. A stored key is trimmed and parsed from base64. Otherwise a 2048-bit key
        /// with exponent 65537 is generated and saved before it is returned.
        /// </summary>
        private RsaPrivateCrtKeyParameters GetOrCreateKey()
        {
            lock (KeyLock)
            {
                string storedKey = loadKey();
                if (!string.IsNullOrWhiteSpace(storedKey))
                    return (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(storedKey.Trim()));
                RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
                generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537L), new SecureRandom(), 2048, 100));
                AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
                saveKey(Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private).GetDerEncoded()));
                return (RsaPrivateCrtKeyParameters)keyPair.Private;
            }
        }

        /// <summary>
        /// The token is not hashed; it follows the prefix as is. Pkcs1Encoding initialised for
        /// encryption with a private key applies block type 1 padding. The result is a 256-byte
        /// block for a 2048-bit key, and RsaBlindedEngine blinds the operation with fresh
        /// randomness.
        /// </summary>
        private static byte[] SignToken(RsaPrivateCrtKeyParameters key, byte[] token)
        {
            byte[] digestInfo = new byte[Sha1DigestInfoPrefix.Length + token.Length];
            Buffer.BlockCopy(Sha1DigestInfoPrefix, 0, digestInfo, 0, Sha1DigestInfoPrefix.Length);
            Buffer.BlockCopy(token, 0, digestInfo, Sha1DigestInfoPrefix.Length, token.Length);
            Pkcs1Encoding pkcs1Encoding = new Pkcs1Encoding(new RsaBlindedEngine());
            pkcs1Encoding.Init(true, new ParametersWithRandom(key, new SecureRandom()));
            return pkcs1Encoding.ProcessBlock(digestInfo, 0, digestInfo.Length);
        }

        /// <summary>
        /// Builds a 524-byte little-endian blob and returns its base64, a separator and name. The
        /// blob holds the word count 64 (2048/32) at 0, n0inv at 4, the modulus in bytes 8 to 263,
        /// and R² = 2^4096 mod n in bytes 264 to 519. The exponent fills bytes 520 to 523.
        /// </summary>
        private static string BuildPublicKey(RsaPrivateCrtKeyParameters key, string name)
        {
            BigInteger twoTo32 = BigInteger.One.ShiftLeft(32);
            BigInteger modulus = key.Modulus;
            // The modulus is odd, so its inverse mod 2^32 exists and lies between 1 and 2^32−1.
            // Subtracting it from 2^32 gives −n^−1 mod 2^32, which fits in a uint.
            uint n0inv = (uint)twoTo32.Subtract(modulus.Mod(twoTo32).ModInverse(twoTo32)).LongValue;
            BigInteger rSquared = BigInteger.One.ShiftLeft(4096).Mod(modulus);
            byte[] blob = new byte[524];
            WriteUInt32(blob, 0, 64u);
            WriteUInt32(blob, 4, n0inv);
            WriteBigIntegerLittleEndian(blob, 8, 256, modulus);
            WriteBigIntegerLittleEndian(blob, 264, 256, rSquared);
            WriteUInt32(blob, 520, (uint)key.PublicExponent.IntValue);
            return Convert.ToBase64String(blob) + StringTable.CachedString62() + name;
        }

        /// <summary>
        /// ToByteArrayUnsigned is big-endian with no leading zeros, so bytes are copied in reverse.
        /// Higher positions keep the buffer's zeros; for example, 0x0102 with length 4 becomes 02
        /// 01 00 00.
        /// </summary>
        private static void WriteBigIntegerLittleEndian(byte[] buffer, int offset, int length, BigInteger value)
        {
            byte[] bytes = value.ToByteArrayUnsigned();
            for (int k = 0; k < bytes.Length && k < length; k++)
            {
                buffer[offset + k] = bytes[bytes.Length - 1 - k];
            }
        }
    }
}
