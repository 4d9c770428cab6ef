// Stand-in for Digipost.Signature.Api.Client (Difi signing service client): the Core types (configuration, sender,
// signer's identity number, document).
using System;
using System.Security.Cryptography.X509Certificates;

namespace Digipost.Signature.Api.Client.Core
{
    /// <summary>Which signing service to use. Both are served by this stand-in (see Service.SigningService).</summary>
    public sealed class Environment
    {
        /// <summary>
        /// The real client's environments also carry the url of the service it sends requests to;
        /// here an environment holds only a name, so choosing DifiTest or Production changes
        /// nothing about where jobs go.
        /// </summary>
        private Environment(string name) { Name = name; }
        public string Name { get; private set; }
        public static Environment DifiTest { get; } = new Environment("DifiTest");
        public static Environment Production { get; } = new Environment("Production");
        public override string ToString() { return Name; }
    }

    public class Sender
    {
        public Sender(string organizationNumber) { OrganizationNumber = string.IsNullOrEmpty(organizationNumber) ? throw new ArgumentNullException("organizationNumber") : organizationNumber; }
        public string OrganizationNumber { get; private set; }
    }

    public class ClientConfiguration
    {
        public ClientConfiguration(Environment environment, X509Certificate2 certificate, Sender sender)
        {
            Environment = environment ?? throw new ArgumentNullException("environment");
            Certificate = certificate ?? throw new ArgumentNullException("certificate");
            GlobalSender = sender;
        }

        public Environment Environment { get; private set; }
        public X509Certificate2 Certificate { get; private set; }
        public Sender GlobalSender { get; private set; }
    }

    [Serializable]
    public class PersonalIdentificationNumber
    {
        public PersonalIdentificationNumber(string value) { Value = string.IsNullOrEmpty(value) ? throw new ArgumentNullException("value") : value; }
        public string Value { get; private set; }
        public override string ToString() { return Value; }
    }

    public enum FileType { Pdf, Txt }

    /// <summary>The document to be signed.</summary>
    public class Document
    {
        public Document(string title, string message, string fileName, FileType fileType, byte[] documentBytes)
        {
            if (documentBytes == null || documentBytes.Length == 0) throw new ArgumentException("The document is empty.", "documentBytes");
            Title = title;
            Message = message;
            FileName = fileName;
            FileType = fileType;
            Bytes = documentBytes;
        }

        public string Title { get; private set; }
        public string Message { get; private set; }
        public string FileName { get; private set; }
        public FileType FileType { get; private set; }
        public byte[] Bytes { get; private set; }
        public string MimeType { get { return FileType == FileType.Pdf ? "application/pdf" : "text/plain"; } }
    }
}
