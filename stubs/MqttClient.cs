// Stand-in for the M2Mqtt library (uPLibrary.Networking.M2Mqtt), which no registry here serves: a
// small MQTT 3.1.1 client over TCP with TLS 1.2, holding only the members the provider calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// Speaks MQTT 3.1.1 to one broker over a TCP socket, wrapped in TLS 1.2 when secure. Connect
    /// does the CONNECT and CONNACK exchange on the calling thread. After that, a background reader
    /// thread does all reads: it raises MqttMsgPublishReceived for incoming publishes and releases
    /// the waits that Subscribe and QoS 1 Publish hold on their acknowledgements. A timer sends
    /// PINGREQ every 30 seconds, and writes from any thread share one lock. A failed read or ping
    /// closes the connection and wakes every pending wait.
    /// </summary>
    public class MqttClient
    {
        private const ushort KEEP_ALIVE_SECONDS = 60;
        private const int ACK_TIMEOUT_MSEC = 10000;

        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        public MqttProtocolVersion ProtocolVersion { get; set; }

        public bool IsConnected { get; private set; }

        private readonly string _host;
        private readonly int _port;
        private readonly bool _secure;
        private readonly X509Certificate2 _caCert;
        private readonly X509Certificate _clientCert;
        private readonly RemoteCertificateValidationCallback _validationCallback;
        private TcpClient _tcpClient;
        private Stream _stream;
        private Timer _pingTimer;
        private int _lastMessageId;
        private readonly object _writeLock = new object();
        private readonly Dictionary<ushort, ManualResetEventSlim> _pendingAcks = new Dictionary<ushort, ManualResetEventSlim>();

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert,
            MqttSslProtocols sslProtocol, RemoteCertificateValidationCallback userCertificateValidationCallback)
        {
            _host = brokerHostName;
            _port = brokerPort;
            _secure = secure;
            _caCert = caCert == null ? null : new X509Certificate2(caCert);
            _clientCert = clientCert;
            _validationCallback = userCertificateValidationCallback;
            ProtocolVersion = MqttProtocolVersion.Version_3_1_1;
        }

        /// <summary>
        /// Sends CONNECT and returns the CONNACK return code; 0 leaves the client connected.
        /// </summary>
        public byte Connect(string clientId, string username, string password)
        {
            // Socket and TLS failures surface here as the raw SocketException, IOException or
            // AuthenticationException, whereas M2Mqtt wraps a failure to reach the broker in
            // MqttConnectionException.
            _tcpClient = new TcpClient(_host, _port);
            _stream = _tcpClient.GetStream();
            if (_secure)
            {
                SslStream ssl = new SslStream(_stream, false, _validationCallback ?? ValidateBrokerCertificate);
                X509CertificateCollection clientCerts = _clientCert == null ? null : new X509CertificateCollection(new[] { _clientCert });
                ssl.AuthenticateAsClient(_host, clientCerts, SslProtocols.Tls12, false);
                _stream = ssl;
            }

            MemoryStream body = new MemoryStream();
            WriteString(body, "MQTT");
            body.WriteByte((byte)ProtocolVersion);
            byte flags = 0x02; // clean session
            if (username != null) flags |= 0x80;
            if (password != null) flags |= 0x40;
            body.WriteByte(flags);
            WriteUShort(body, KEEP_ALIVE_SECONDS);
            WriteString(body, clientId);
            if (username != null) WriteString(body, username);
            if (password != null) WriteString(body, password);
            Send(0x10, body.ToArray());

            int type;
            byte[] connack = ReadPacket(out type);
            byte returnCode = (type == 0x20 && connack.Length == 2) ? connack[1] : (byte)0xFF;
            if (returnCode != 0)
            {
                Close();
                return returnCode;
            }
            IsConnected = true;
            Thread reader = new Thread(ReadLoop) { IsBackground = true, Name = "MqttClient reader" };
            reader.Start();
            _pingTimer = new Timer(state => Ping(), null, KEEP_ALIVE_SECONDS * 500, KEEP_ALIVE_SECONDS * 500);
            return returnCode;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort messageId = NextMessageId();
            MemoryStream body = new MemoryStream();
            WriteUShort(body, messageId);
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            // Blocks until the SUBACK arrives and throws IOException after 10 seconds or on a
            // dropped connection, unlike M2Mqtt, which queues the SUBSCRIBE and returns the
            // message id at once.
            SendAndWaitAck(0x82, body.ToArray(), messageId);
            return messageId;
        }

        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            // A QoS 0 publish returns 0 here, while M2Mqtt gives every publish a fresh message id.
            ushort messageId = qosLevel > 0 ? NextMessageId() : (ushort)0;
            MemoryStream body = new MemoryStream();
            WriteString(body, topic);
            if (qosLevel > 0)
            {
                WriteUShort(body, messageId);
            }
            body.Write(message, 0, message.Length);
            byte header = (byte)(0x30 | (qosLevel << 1) | (retain ? 1 : 0));
            if (qosLevel > 0)
            {
                // Waits for the PUBACK and throws IOException on timeout or disconnect, whereas
                // M2Mqtt queues the message for its own retry handling and returns immediately.
                SendAndWaitAck(header, body.ToArray(), messageId);
            }
            else
            {
                Send(header, body.ToArray());
            }
            return messageId;
        }

        public void Disconnect()
        {
            if (IsConnected)
            {
                try
                {
                    Send(0xE0, new byte[0]);
                }
                catch (IOException)
                {
                }
            }
            Close();
        }

        private bool ValidateBrokerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (_caCert == null || certificate == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return false;
            }
            using (X509Chain caChain = new X509Chain())
            {
                caChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                caChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                caChain.ChainPolicy.ExtraStore.Add(_caCert);
                if (!caChain.Build(new X509Certificate2(certificate)))
                {
                    return false;
                }
                X509ChainElementCollection elements = caChain.ChainElements;
                return elements[elements.Count - 1].Certificate.Thumbprint == _caCert.Thumbprint;
            }
        }

        private void SendAndWaitAck(byte header, byte[] body, ushort messageId)
        {
            ManualResetEventSlim acked = new ManualResetEventSlim(false);
            lock (_pendingAcks)
            {
                _pendingAcks[messageId] = acked;
            }
            try
            {
                Send(header, body);
                if (!acked.Wait(ACK_TIMEOUT_MSEC) || !IsConnected)
                {
                    throw new IOException("No acknowledgement for message " + messageId);
                }
            }
            finally
            {
                lock (_pendingAcks)
                {
                    _pendingAcks.Remove(messageId);
                }
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (IsConnected)
                {
                    int type;
                    byte[] body = ReadPacket(out type);
                    switch (type & 0xF0)
                    {
                        case 0x30: // PUBLISH
                            int qos = (type >> 1) & 0x03;
                            int topicLength = (body[0] << 8) | body[1];
                            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                            int offset = 2 + topicLength;
                            if (qos > 0)
                            {
                                Send(0x40, new byte[] { body[offset], body[offset + 1] }); // PUBACK
                                offset += 2;
                            }
                            byte[] message = new byte[body.Length - offset];
                            Array.Copy(body, offset, message, 0, message.Length);
                            MqttMsgPublishEventHandler handler = MqttMsgPublishReceived;
                            if (handler != null)
                            {
                                handler(this, new MqttMsgPublishEventArgs(topic, message));
                            }
                            break;
                        case 0x40: // PUBACK
                        case 0x90: // SUBACK
                            ushort messageId = (ushort)((body[0] << 8) | body[1]);
                            lock (_pendingAcks)
                            {
                                ManualResetEventSlim acked;
                                if (_pendingAcks.TryGetValue(messageId, out acked))
                                {
                                    acked.Set();
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void Ping()
        {
            try
            {
                Send(0xC0, new byte[0]);
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void Close()
        {
            IsConnected = false;
            if (_pingTimer != null)
            {
                _pingTimer.Dispose();
            }
            if (_stream != null)
            {
                _stream.Dispose();
            }
            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }
            lock (_pendingAcks)
            {
                foreach (ManualResetEventSlim acked in _pendingAcks.Values)
                {
                    acked.Set();
                }
            }
        }

        private ushort NextMessageId()
        {
            int id = Interlocked.Increment(ref _lastMessageId) % 65535;
            return (ushort)(id + 1);
        }

        private void Send(byte header, byte[] body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte(header);
            int length = body.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            lock (_writeLock)
            {
                _stream.Write(packet.ToArray(), 0, (int)packet.Length);
                _stream.Flush();
            }
        }

        private byte[] ReadPacket(out int type)
        {
            type = ReadByte();
            int length = 0;
            int multiplier = 1;
            int digit;
            do
            {
                digit = ReadByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0);
            byte[] body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int count = _stream.Read(body, read, length - read);
                if (count <= 0)
                {
                    throw new IOException("Connection closed by the broker");
                }
                read += count;
            }
            return body;
        }

        private int ReadByte()
        {
            int value = _stream.ReadByte();
            if (value < 0)
            {
                throw new IOException("Connection closed by the broker");
            }
            return value;
        }

        private static void WriteString(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            WriteUShort(stream, (ushort)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUShort(MemoryStream stream, ushort value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)(value & 0xFF));
        }
    }
}
