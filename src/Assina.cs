using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

using System.Xml;

namespace Assinador
{
    /// <summary>
    /// Each public method reads entrada, writes saida and returns a status code instead of
    /// throwing, so both fields must be set first. Code 8 means a failed certificate pick in both
    /// signing and encryption.
    /// </summary>
    class Assina
    {
        public string entrada;
        public string saida;

        /*
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
        " Assinatura do Arquivo
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
         */
        public int assinar()
        {
            // Codes: 1 no private key, 2 signed and saved, 3 loading, signing or saving failed, 8
            // store or selection failed.
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificadoSelecionado = X509Certificate2UI.SelectFromCollection(store.Certificates, "Selecionar Certificados", "Selecione um certificado", X509SelectionFlag.SingleSelection);
                // A cancelled dialog gives an empty collection, so this index throws and the outer
                // catch returns 8.
                X509Certificate2 cert = certificadoSelecionado[0];
                store.Close();
                if (cert.HasPrivateKey)
                {
                    try
                    {
                        // Create a new XML document.
                        XmlDocument doc = new XmlDocument();

                        // Format the document to preserve white spaces.
                        doc.PreserveWhitespace = true;

                        // Do not resolve external entities.
                        doc.XmlResolver = null;

                        // Load the passed XML file using it's name.
                        doc.Load(entrada);

                        // Create a SignedXml object.
                        SignedXml signedXml = new SignedXml(doc);

                        // Add the key to the SignedXml document.
                        signedXml.SigningKey = cert.PrivateKey;

                        // Create a reference to be signed.
                        Reference reference = new Reference();
                        // An empty URI covers the whole document. The enveloped transform leaves
                        // the Signature element out of the digest, which is why the signature can
                        // be appended inside the signed document afterwards.
                        reference.Uri = "";

                        // Add an enveloped transformation to the reference.
                        XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                        reference.AddTransform(env);

                        // Add the reference to the SignedXml object.
                        signedXml.AddReference(reference);

                        // Create a new KeyInfo object
                        KeyInfo keyInfo = new KeyInfo();

                        // Load the X509 for a certificate.
                        keyInfo.AddClause(new KeyInfoX509Data(cert));

                        // Load the certificate into the KeyInfo object.
                        signedXml.KeyInfo = keyInfo;

                        // Compute the signature.
                        signedXml.ComputeSignature();

                        // Get the XML representation of the signature and save
                        // it to an XmlElement object.
                        XmlElement xmlDigitalSignature = signedXml.GetXml();

                        // Append the element to the XML document.
                        doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

                        // Save the XML response file
                        doc.Save(saida);

                        return 2;

                    }
                    catch (Exception ex)
                    {
                        return 3;
                    }

                }

                return 1;


            }
            catch (Exception ex)
            {
                return 8;
            }
        }


        /*
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
        " Verifica a Assinatura do Arquivo
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
         */
        public int verificaAssinatura()
        {
            // Codes: 4 valid, 5 invalid or any failure, 6 no Signature, 7 more than one. It also
            // writes saida plus ".cer" and adds the certificate to the Recip store.
            try
            {
                // Cria novo XML Document
                XmlDocument doc = new XmlDocument();

                // Formata para preservar espaços em branco
                doc.PreserveWhitespace = true;

                // Não resolve entidades externas
                doc.XmlResolver = null;

                // Carrega o XML Passado na variavel
                doc.Load(entrada);

                // Cria um obj XML SignedXml
                SignedXml signedXml = new SignedXml(doc);

                // Carregando o Elemeto Signature
                XmlNodeList nodeList = doc.GetElementsByTagName("Signature");

                if (nodeList.Count <= 0)
                {
                    return 6;
                }

                //Criar um "NameSpaceManager" para permitir o uso do XPath sobre um documento XMLSECURITY
                XmlDocument doc2 = new XmlDocument();
                XmlNamespaceManager xmlnsmng = new XmlNamespaceManager(doc2.NameTable);
                xmlnsmng.AddNamespace("Sg", "http://www.w3.org/2000/09/xmldsig#");

                //Carrega o documento XMLSECURITY
                doc2.XmlResolver = null;
                doc2.Load(entrada);

                // Without a path prefix this matches only a root element named Selos. Any other
                // root leaves selosNode null, so the next line throws and 5 is returned.
                XmlNode selosNode = doc2.SelectSingleNode("Selos");
                // The leading "//" searches the whole document, not just under Selos, and the
                // first X509Certificate found wins.
                XmlNode certNode = selosNode.SelectSingleNode("//Sg:X509Certificate", xmlnsmng);

                //cria o arquivo certificado digital a partir do conteudo do certificado digital assinado
                StreamWriter arq = new StreamWriter(saida + ".cer", false);
                // The second argument is a format argument, so only the base64 text is written.
                arq.Write(certNode.InnerText, Environment.NewLine);
                arq.Close();

                //Carrega o arquivo para uma variavel X509Certificated2
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(File.ReadAllText(saida + ".cer")));

                //Cria um novo objeto Store com nome Recip onde ficarão os certificados dos emitentes(caso seja ICP	diferente)
                X509Store store = new X509Store("Recip", StoreLocation.CurrentUser);

                // Abrindo o Store para leitura e criando o contexto de acesso RW
                store.Open(OpenFlags.ReadWrite);
                // This runs before the count check, so the certificate is stored even when 7 is
                // returned.
                store.Add(cert);
                store.Close();

                //assinatura do xml valida
                //6 -> Nenhuma assinatura encontrada
                //7 -> Mais de uma assinatura encontrada
                //5 -> Assinatura Inválida
                //4 -> Assinatura Válida

                if (nodeList.Count >= 2)
                {
                    return 7;
                }
                else
                {
                    signedXml.LoadXml((XmlElement)nodeList[0]);
                    // The key comes from the certificate carried in the same file, so 4 means the
                    // content matches that certificate.
                    if (signedXml.CheckSignature(cert.PublicKey.Key))
                    {
                        return 4;
                    }
                    else
                    {
                        return 5;
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing Selos root or a missing certificate returns the same code as a failed
                // check.
                return 5;
            }
        }

        /*
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
        " Criptografa o Arquivo
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
         */
        public int criptografar()
        {
            // Codes: 9 encrypted and saved, 10 load, encryption or save failed, 11 no Selos
            // element, 8 store or selection failed.
            try
            {
                XmlDocument doc = new XmlDocument();

                // Format the document to preserve white spaces.
                doc.PreserveWhitespace = true;

                // Do not resolve external entities.
                doc.XmlResolver = null;

                // Load the passed XML file using it's name.
                doc.Load(entrada);
                /*Selecionar o certificado que será utilizado*/
                X509Certificate2 cert;
                try
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection certificadoSelecionado = X509Certificate2UI.SelectFromCollection(store.Certificates, "Selecionar Certificados", "Selecione um certificado", X509SelectionFlag.SingleSelection);
                    cert = certificadoSelecionado[0];
                    store.Close();
                }
                catch
                {
                    return 8;
                }
                /*Selecionar os Nodules que serão criptografados apos realizar a seleção do cetrificado*/

                XmlElement XmlEl = doc.GetElementsByTagName("Selos")[0] as XmlElement;
                // Only the first Selos element in the document is encrypted. Without one, nothing
                // is written.
                if (XmlEl == null)
                {
                    return 11;
                }

                EncryptedXml EncXML = new EncryptedXml();

                // A fresh symmetric session key encrypts the element and is itself wrapped with
                // the certificate's public key, so decryption needs the matching private key.
                EncryptedData encryptedData = EncXML.Encrypt(XmlEl, cert);

                // Passing false replaces the whole element, tags included, not just its content.
                EncryptedXml.ReplaceElement(XmlEl, encryptedData, false);

                doc.Save(saida);

                return 9;

            }
            catch (Exception ex)
            {
                return 10;
            }
        }

        /*
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
        " Descriptografa o Arquivo Enviado do Arquivo
        """""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""""
         */
        public int descriptografar()
        {
            // Codes: 13 decrypted and saved, 14 decryption or save failed, 12 loading or setup
            // failed.
            try
            {
                // Cria novo XML Document
                XmlDocument doc = new XmlDocument();

                // Formata para preservar espaços em branco
                doc.PreserveWhitespace = true;

                // Não resolve entidades externas
                doc.XmlResolver = null;

                // Carrega o XML Passado na variavel
                doc.Load(entrada);

                // Registra o aes256-cbc, que o Mono nao conhece
                CryptoConfig.AddAlgorithm(typeof(RijndaelManaged), EncryptedXml.XmlEncAES256Url);

                // Cria um obj EncryptedXml
                EncryptedXml xmlEncr = new XmlCriptografado(doc);

                try
                {
                    // Each EncryptedData element is replaced in place, and saida is written only
                    // if this succeeds.
                    xmlEncr.DecryptDocument();
                    doc.Save(saida);
                    return 13;
                }
                catch
                {
                    return 14;
                }
                
            }
            catch (Exception ex)
            {
                return 12;
            }
        }
    }
}
