using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Assinador
{
    /*
    """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
    " EncryptedXml que procura a chave privada no Store "My" do usuario
    " enquanto ele esta aberto (no Mono o Close do Store esvazia a lista de
    " certificados em que o EncryptedXml procura a chave)
    """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
     */
    class XmlCriptografado : EncryptedXml
    {
        public XmlCriptografado(XmlDocument doc) : base(doc)
        {
        }

        public override byte[] DecryptEncryptedKey(EncryptedKey encryptedKey)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // Procura no Store o certificado indicado na chave criptografada
                foreach (KeyInfoClause clausula in encryptedKey.KeyInfo)
                {
                    KeyInfoX509Data dadosX509 = clausula as KeyInfoX509Data;
                    // Skips clauses that are not X509 data, and X509 data without certificates.
                    if (dadosX509 == null || dadosX509.Certificates == null)
                    {
                        continue;
                    }
                    foreach (X509Certificate certificado in dadosX509.Certificates)
                    {
                        // validOnly is false, so expired or untrusted certificates still match by
                        // thumbprint.
                        foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindByThumbprint, certificado.GetCertHashString(), false))
                        {
                            if (cert.HasPrivateKey)
                            {
                                // Decrypts before the finally closes the store; OAEP only for the
                                // RSA-OAEP URL, otherwise PKCS#1 v1.5.
                                return DecryptKey(encryptedKey.CipherData.CipherValue, cert.GetRSAPrivateKey(), encryptedKey.EncryptionMethod.KeyAlgorithm == XmlEncRSAOAEPUrl);
                            }
                        }
                    }
                }
            }
            finally
            {
                store.Close();
            }
            // Reached when no listed certificate has a private key in the store; the base lookup
            // then runs with the store already closed.
            return base.DecryptEncryptedKey(encryptedKey);
        }
    }
}
