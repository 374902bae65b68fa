// Stand-in for the hosting library's custom message encoder (CDDataService): requests are read
// through a WebMessageEncoder that takes every content type as raw bytes; replies whose body is
// <Binary>base64</Binary> are written as their decoded bytes.
namespace CDDataService
{
    using System;
    using System.IO;
    using System.Net;
    using System.ServiceModel.Channels;
    using System.Text;
    using System.Xml;

    public class RawMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        private readonly WebMessageEncodingBindingElement inner =
            new WebMessageEncodingBindingElement { ContentTypeMapper = new RawContentTypeMapper() };

        public override MessageVersion MessageVersion
        {
            get { return MessageVersion.None; }
            set { }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new RawMessageEncoderFactory(inner.CreateMessageEncoderFactory().Encoder);
        }

        public override BindingElement Clone()
        {
            return new RawMessageEncodingBindingElement();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            if (typeof(T) == typeof(XmlDictionaryReaderQuotas))
                return (T)(object)inner.ReaderQuotas;
            return base.GetProperty<T>(context);
        }
    }

    /// <summary>Every content type is read as raw bytes (the operation takes a Stream).</summary>
    public class RawContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            return WebContentFormat.Raw;
        }
    }

    internal class RawMessageEncoderFactory : MessageEncoderFactory
    {
        private readonly MessageEncoder encoder;

        public RawMessageEncoderFactory(MessageEncoder inner) { encoder = new RawMessageEncoder(inner); }

        public override MessageEncoder Encoder { get { return encoder; } }

        public override MessageVersion MessageVersion { get { return MessageVersion.None; } }
    }

    internal class RawMessageEncoder : MessageEncoder
    {
        private readonly MessageEncoder inner;

        public RawMessageEncoder(MessageEncoder inner) { this.inner = inner; }

        public override string ContentType { get { return inner.ContentType; } }

        public override string MediaType { get { return inner.MediaType; } }

        public override MessageVersion MessageVersion { get { return MessageVersion.None; } }

        public override bool IsContentTypeSupported(string contentType) { return true; }

        /// <summary>
        /// The request as a message with a &lt;Binary&gt; body marked raw: unlike Mono's own raw
        /// message it can be printed and buffered, and the web formatter still hands it to the
        /// operation as a Stream.
        /// </summary>
        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            var bytes = new byte[buffer.Count];
            Buffer.BlockCopy(buffer.Array, buffer.Offset, bytes, 0, buffer.Count);
            if (bufferManager != null)
                bufferManager.ReturnBuffer(buffer.Array);
            return RawMessage.Create(bytes);
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return ReadMessage(new ArraySegment<byte>(copy.ToArray()), null, contentType);
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            byte[] bytes = RawMessage.GetBody(message);
            stream.Write(bytes, 0, bytes.Length);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            byte[] bytes = RawMessage.GetBody(message);
            byte[] buffer = bufferManager.TakeBuffer(messageOffset + bytes.Length);
            Buffer.BlockCopy(bytes, 0, buffer, messageOffset, bytes.Length);
            return new ArraySegment<byte>(buffer, messageOffset, bytes.Length);
        }
    }

    /// <summary>Makes and reads messages whose body is &lt;Binary&gt;base64&lt;/Binary&gt;.</summary>
    public static class RawMessage
    {
        private class BinaryBodyWriter : BodyWriter
        {
            private readonly byte[] data;

            public BinaryBodyWriter(byte[] data) : base(true) { this.data = data; }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement("Binary");
                writer.WriteBase64(data, 0, data.Length);
                writer.WriteFullEndElement();
            }
        }

        /// <summary>A request message: the bytes as a Binary body, marked raw for the web formatter.</summary>
        public static Message Create(byte[] body)
        {
            Message message = Message.CreateMessage(MessageVersion.None, null, new BinaryBodyWriter(body));
            message.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);
            return message;
        }

        /// <summary>A reply with the given status, content type (may be null) and body (as UTF-8).</summary>
        public static Message Create(HttpStatusCode status, string contentType, string body)
        {
            byte[] bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            Message message = Message.CreateMessage(MessageVersion.None, null, new BinaryBodyWriter(bytes));
            var http = new HttpResponseMessageProperty { StatusCode = status };
            if (contentType != null)
                http.Headers[HttpResponseHeader.ContentType] = contentType;
            if (bytes.Length == 0)
                http.SuppressEntityBody = true;
            message.Properties[HttpResponseMessageProperty.Name] = http;
            return message;
        }

        /// <summary>The body's bytes (decoded for a Binary body; other bodies as their XML text).</summary>
        public static byte[] GetBody(Message message)
        {
            if (message.IsEmpty)
                return new byte[0];
            using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
            {
                reader.MoveToContent();
                if (reader.LocalName == "Binary")
                    return Convert.FromBase64String(reader.ReadElementContentAsString());
                return Encoding.UTF8.GetBytes(reader.ReadOuterXml());
            }
        }
    }
}
