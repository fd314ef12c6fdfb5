// Stands in for the QLicense library (not served here), written for this project.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace QLicense
{
    public static class LicenseHandler
    {
        /// <summary>
        /// This machine's UID: SHA-256 of the machine id (Linux /etc/machine-id), the machine name
        /// and the processor count, first 10 bytes as hex in five groups of four, e.g.
        /// "1A2B-3C4D-5E6F-7A8B-9C0D".
        /// </summary>
        public static string GenerateUID()
        {
            string facts = MachineId() + "|" + Environment.MachineName.ToUpperInvariant() + "|" + Environment.ProcessorCount;
            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(facts));
            }
            var sb = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                if (i > 0 && i % 2 == 0)
                {
                    sb.Append('-');
                }
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        static string MachineId()
        {
            foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        return File.ReadAllText(path).Trim();
                    }
                }
                catch (Exception)
                {
                }
            }
            return "";
        }

        /// <summary>
        /// Decodes a base64 licence, checks its XML signature against the certificate in
        /// certPubKeyData, deserialises it as licenseObjType (a LicenseEntity) and checks its UID
        /// against this machine. Returns the licence only with status OK; otherwise null, with the
        /// reason in validationMsg.
        /// </summary>
        public static LicenseEntity ParseLicenseFromBASE64String(Type licenseObjType, string licenseString, byte[] certPubKeyData, out LicenseStatus licStatus, out string validationMsg)
        {
            licStatus = LicenseStatus.Undefined;
            validationMsg = string.Empty;
            if (string.IsNullOrWhiteSpace(licenseString))
            {
                licStatus = LicenseStatus.Empty;
                validationMsg = "No license was given.";
                return null;
            }
            if (certPubKeyData == null || certPubKeyData.Length == 0)
            {
                return Refuse(LicenseStatus.CryptographicError, "No public key is available to verify the license.", out licStatus, out validationMsg);
            }
            try
            {
                if (licenseObjType == null || !typeof(LicenseEntity).IsAssignableFrom(licenseObjType))
                {
                    return Refuse(LicenseStatus.Invalid, "The license type is not a license class.", out licStatus, out validationMsg);
                }
                byte[] xmlBytes;
                try
                {
                    xmlBytes = Convert.FromBase64String(licenseString.Trim());
                }
                catch (FormatException)
                {
                    return Refuse(LicenseStatus.Invalid, "The license text is not valid base64.", out licStatus, out validationMsg);
                }
                var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(new MemoryStream(xmlBytes), settings))
                {
                    doc.Load(reader);
                }
                X509Certificate2 cert;
                try
                {
                    cert = new X509Certificate2(certPubKeyData);
                }
                catch (CryptographicException)
                {
                    return Refuse(LicenseStatus.CryptographicError, "The public key certificate cannot be read.", out licStatus, out validationMsg);
                }
                if (!SignatureIsValid(doc, cert))
                {
                    return Refuse(LicenseStatus.CryptographicError, "The license signature is not valid.", out licStatus, out validationMsg);
                }
                var root = doc.DocumentElement;
                root.RemoveChild(root.SelectSingleNode("*[local-name()='Signature' and namespace-uri()='" + SignedXml.XmlDsigNamespaceUrl + "']"));
                LicenseEntity license;
                using (var reader = new XmlNodeReader(doc))
                {
                    license = new XmlSerializer(licenseObjType).Deserialize(reader) as LicenseEntity;
                }
                if (license == null)
                {
                    return Refuse(LicenseStatus.Invalid, "The license content cannot be read.", out licStatus, out validationMsg);
                }
                if (!string.Equals((license.UID ?? "").Trim(), GenerateUID(), StringComparison.OrdinalIgnoreCase))
                {
                    return Refuse(LicenseStatus.HardwareNotMatched, "The license was issued for another machine.", out licStatus, out validationMsg);
                }
                licStatus = LicenseStatus.OK;
                validationMsg = "The license is valid.";
                return license;
            }
            catch (Exception ex)
            {
                return Refuse(LicenseStatus.Invalid, "The license cannot be read: " + ex.Message, out licStatus, out validationMsg);
            }
        }

        /// <summary>
        /// True only for one enveloped signature, a child of the root, whose single reference
        /// covers the whole document (URI ""), and which verifies with the certificate's key.
        /// </summary>
        static bool SignatureIsValid(XmlDocument doc, X509Certificate2 cert)
        {
            XmlNodeList nodes = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (nodes.Count != 1 || nodes[0].ParentNode != doc.DocumentElement)
            {
                return false;
            }
            var signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)nodes[0]);
            if (signed.SignedInfo.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]).Uri != "")
            {
                return false;
            }
            AsymmetricAlgorithm key = cert.PublicKey.Key;
            return key != null && signed.CheckSignature(key);
        }

        static LicenseEntity Refuse(LicenseStatus status, string reason, out LicenseStatus licStatus, out string validationMsg)
        {
            licStatus = status;
            validationMsg = reason;
            return null;
        }
    }
}
