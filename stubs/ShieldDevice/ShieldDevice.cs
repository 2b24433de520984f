// Stands in for the Shield TV streamer: the Android debug bridge over TCP, as the driver's
// AdbConnection speaks it, on 127.0.0.1 only. It authenticates the host, shows the approval prompt
// (answered as it was started), and offers no services: it keeps and prints the text of each
// service the host opens and closes it, as the device does for a service it does not know.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    /// <summary>How the on-screen approval prompt is answered.</summary>
    public enum PromptAnswer
    {
        Accept,
        Decline,
        None,
    }

    public sealed class ShieldDevice : IDisposable
    {
        // Four ASCII letters read as a little-endian uint.
        private const uint Connect = 0x4E584E43, Auth = 0x48545541, Open = 0x4E45504F, Close = 0x45534C43;
        private const uint AuthToken = 1, AuthSignature = 2, AuthPublicKey = 3;
        private const int PublicKeyBytes = 524;

        private readonly TcpListener listener;
        private readonly PromptAnswer answer;
        private readonly TextWriter log;
        private readonly List<RSAParameters> acceptedKeys = new List<RSAParameters>();
        private readonly List<string> services = new List<string>();
        private int connections;
        private int prompts;

        /// <summary>Listens on 127.0.0.1 at the port (0: any free one).</summary>
        public ShieldDevice(int port, PromptAnswer answer, TextWriter log = null)
        {
            this.answer = answer;
            this.log = log ?? TextWriter.Null;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptLoop();
        }

        public int Port { get; }

        public int Connections => Volatile.Read(ref connections);

        public int Prompts => Volatile.Read(ref prompts);

        /// <summary>The text of each service the host opened, in order.</summary>
        public string[] Services
        {
            get { lock (services) return services.ToArray(); }
        }

        public void Dispose() => listener.Stop();

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;   // stopped
                }
                Interlocked.Increment(ref connections);
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    byte[] token = null;
                    bool connected = false;
                    while (true)
                    {
                        Message message = Read(stream);
                        if (message.Command == Connect)
                            token = SendToken(stream);
                        else if (message.Command == Auth && message.Arg0 == AuthSignature && token != null)
                        {
                            if (connected = Verifies(token, message.Payload))
                                SendConnect(stream);
                            else
                                token = SendToken(stream);
                        }
                        else if (message.Command == Auth && message.Arg0 == AuthPublicKey && token != null)
                        {
                            RSAParameters key = ReadPublicKey(message.Payload);
                            PromptAnswer given = Prompt();
                            if (given == PromptAnswer.Accept)
                            {
                                lock (acceptedKeys) acceptedKeys.Add(key);
                                connected = true;
                                SendConnect(stream);
                            }
                            else if (given == PromptAnswer.Decline)
                                token = SendToken(stream);
                        }
                        else if (message.Command == Open && connected)
                        {
                            string text = Encoding.UTF8.GetString(message.Payload);
                            lock (services) services.Add(text);
                            log.WriteLine("Service: " + text);
                            Write(stream, Close, 0, message.Arg0, null);
                        }
                        else if (message.Command != Close)
                            throw new InvalidDataException("unexpected message " + message.Command.ToString("X8"));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is FormatException)
                {
                    if (!(ex is EndOfStreamException))
                        log.WriteLine("Connection ended: " + ex.Message);
                }
            }
        }

        private PromptAnswer Prompt()
        {
            Interlocked.Increment(ref prompts);
            log.WriteLine("Prompt: allow debugging from a new computer? Answer: " + answer);
            return answer;
        }

        private byte[] SendToken(Stream stream)
        {
            byte[] token = RandomNumberGenerator.GetBytes(20);
            Write(stream, Auth, AuthToken, 0, token);
            return token;
        }

        /// <summary>
        /// The banner here is a bare "device::", whereas a real Android device follows it with its
        /// product properties.
        /// </summary>
        private static void SendConnect(Stream stream) =>
            Write(stream, Connect, 0x01000000, 4096, Encoding.ASCII.GetBytes("device::\0"));

        /// <summary>The signature is PKCS#1 v1.5 over the token taken as a SHA-1 digest.</summary>
        private bool Verifies(byte[] token, byte[] signature)
        {
            lock (acceptedKeys)
            {
                foreach (RSAParameters key in acceptedKeys)
                {
                    using (RSA rsa = RSA.Create(key))
                    {
                        if (rsa.VerifyHash(token, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The payload starts with the base64 of the 524-byte blob: word count 64, n0inv,
        /// modulus and R squared little-endian, exponent; the key's name follows.</summary>
        private static RSAParameters ReadPublicKey(byte[] payload)
        {
            int length = (PublicKeyBytes + 2) / 3 * 4;
            string text = Encoding.ASCII.GetString(payload);
            if (text.Length < length)
                throw new InvalidDataException("public key too short");
            byte[] blob = Convert.FromBase64String(text.Substring(0, length));
            if (BitConverter.ToUInt32(blob, 0) != 64)
                throw new InvalidDataException("public key is not 2048-bit");
            byte[] modulus = new byte[256];
            Array.Copy(blob, 8, modulus, 0, 256);
            Array.Reverse(modulus);
            byte[] exponent = BitConverter.GetBytes(BitConverter.ToUInt32(blob, 520));
            Array.Reverse(exponent);
            int skip = 0;
            while (skip < 3 && exponent[skip] == 0)
                skip++;
            return new RSAParameters { Modulus = modulus, Exponent = exponent[skip..] };
        }

        private sealed class Message
        {
            internal uint Command, Arg0;
            internal byte[] Payload;
        }

        /// <summary>A 24-byte header of six little-endian uints (command, arg0, arg1, payload
        /// length, byte-sum checksum, command XOR 0xFFFFFFFF), then the payload.</summary>
        private static Message Read(Stream stream)
        {
            byte[] header = ReadExactly(stream, 24);
            var message = new Message
            {
                Command = BitConverter.ToUInt32(header, 0),
                Arg0 = BitConverter.ToUInt32(header, 4),
            };
            uint length = BitConverter.ToUInt32(header, 12);
            if (BitConverter.ToUInt32(header, 20) != (message.Command ^ 0xFFFFFFFF))
                throw new InvalidDataException("bad magic");
            if (length > 1 << 20)
                throw new InvalidDataException("payload too long");
            message.Payload = ReadExactly(stream, (int)length);
            return message;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private static void Write(Stream stream, uint command, uint arg0, uint arg1, byte[] payload)
        {
            payload ??= new byte[0];
            uint checksum = 0;
            foreach (byte value in payload)
                checksum += value;
            var header = new byte[24];
            uint[] words = { command, arg0, arg1, (uint)payload.Length, checksum, command ^ 0xFFFFFFFF };
            for (int index = 0; index < words.Length; index++)
                BitConverter.TryWriteBytes(header.AsSpan(index * 4), words[index]);
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);
        }
    }
}
