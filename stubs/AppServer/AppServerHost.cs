// Stand-in for the application server's WCF host: a loopback net.tcp listener that reads the
// framing preamble, then decodes each message with the binary session encoder and dispatches it to
// the IKEdGrafiWCF operation named by its Action, one KEdGrafiService (one session) per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using KEdGrafiBD.ServiceReference;

namespace AppServer
{
    public class AppServerHost
    {
        static readonly string Ns = typeof(IKEdGrafiWCF).GetCustomAttribute<ServiceContractAttribute>().Namespace;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();

        public AppServerHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port listened on, known once started (port 0 picks a free one).
        /// </summary>
        public int Port { get; private set; }

        public void Start()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        /// <summary>
        /// Stops listening and drops every open connection, as a server that goes down would.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients) client.Close();
                clients.Clear();
            }
        }

        async Task Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    lock (clients) clients.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        void Serve(TcpClient client)
        {
            var service = new KEdGrafiService();
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                Stream stream = client.GetStream();
                // Preamble: version, mode, via and encoding records until its end, which is acknowledged.
                int record;
                // The via and encoding records are read and discarded, so any address or encoding
                // is accepted, and an unknown record just closes the connection; a WCF net.tcp
                // host checks the via and encoding and answers a mismatch with a fault record.
                while ((record = stream.ReadByte()) != 0x0C)
                {
                    if (record == 0x00) stream.ReadExactly(new byte[2]);
                    else if (record == 0x01 || record == 0x03) stream.ReadExactly(new byte[1]);
                    else if (record == 0x02) stream.ReadExactly(new byte[ReadSize(stream)]);
                    else return;
                }
                stream.WriteByte(0x0B);
                // Each sized envelope is one message; an end record ends the session.
                while ((record = stream.ReadByte()) == 0x06)
                {
                    int size = ReadSize(stream);
                    byte[] buffer = buffers.TakeBuffer(size);
                    stream.ReadExactly(buffer, 0, size);
                    Message reply = Dispatch(service, encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, size), buffers));
                    ArraySegment<byte> bytes = encoder.WriteMessage(reply, int.MaxValue, buffers);
                    stream.WriteByte(0x06);
                    WriteSize(stream, bytes.Count);
                    stream.Write(bytes.Array, bytes.Offset, bytes.Count);
                    buffers.ReturnBuffer(bytes.Array);
                }
                if (record == 0x07) stream.WriteByte(0x07);
            }
            catch (IOException) { } // the connection was dropped
            catch (ObjectDisposedException) { }
            finally
            {
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        static Message Dispatch(KEdGrafiService service, Message request)
        {
            // A request whose Action matches no operation makes First throw, and Serve, which
            // catches only IOException and ObjectDisposedException, closes the connection without
            // a reply; a WCF host answers with an ActionNotSupported fault.
            MethodInfo method = typeof(IKEdGrafiWCF).GetMethods()
                .First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            using (XmlDictionaryReader reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(method.Name, Ns);
                while (reader.IsStartElement())
                {
                    ParameterInfo parameter = parameters.First(p => p.Name == reader.LocalName);
                    args[parameter.Position] = Serializer(parameter, parameter.Name).ReadObject(reader);
                }
            }
            Message reply;
            try
            {
                // Only a FaultException thrown by the operation becomes a fault reply here; any
                // other exception leaves Dispatch and closes the connection, where a WCF host
                // sends a generic fault message.
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(request.Version, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Body(writer =>
                {
                    writer.WriteStartElement(method.Name + "Response", Ns);
                    if (method.ReturnType != typeof(void)) Serializer(method.ReturnParameter, method.Name + "Result").WriteObject(writer, result);
                    foreach (ParameterInfo parameter in parameters.Where(p => p.ParameterType.IsByRef))
                        Serializer(parameter, parameter.Name).WriteObject(writer, args[parameter.Position]);
                    writer.WriteEndElement();
                }));
            }
            catch (TargetInvocationException ex) when (ex.InnerException is FaultException fault)
            {
                reply = Message.CreateMessage(request.Version, fault.Code, fault.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(ParameterInfo parameter, string name)
        {
            Type type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
            return new DataContractSerializer(type, name, Ns, new[] { typeof(object[]) });
        }

        static int ReadSize(Stream stream)
        {
            int size = 0, shift = 0, b;
            do
            {
                b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return size;
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7) stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        class Body : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true) { this.write = write; }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer) { write(writer); }
        }
    }
}
