/*
 * Integration tests that run the built program as a separate process and check the code it leaves
 * in ws_retorno.cer. The static constructor first puts two self-signed certificates into the mono
 * "My" store under the shared HOME, one with its private key and one without. Every later run sees
 * both certificates. Executar answers the console certificate list by finding the wanted subject
 * and typing back its number. Most tests chain runs in one folder, so later asserts depend on
 * files written by earlier runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;

namespace Assinador.Tests
{
    /*
    Executa o Assinador.exe com o mono, como o usuario o faz: cada execucao em sua propria pasta,
    com HOME numa pasta temporaria, para que o repositorio de certificados do mono seja o do teste.
    */
    public class AssinadorTests
    {
        /// <summary>
        /// Walks four levels up from the test output folder to the program's net48 Debug build, so
        /// that build must exist before the tests run.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Assinador.exe"));
        /// <summary>
        /// Created once per test run and shared by all tests, so the certificates added in the
        /// static constructor are visible to every test.
        /// </summary>
        static readonly string Home = Directory.CreateTempSubdirectory("assinador-home").FullName;
        /// <summary>
        /// Holds two Selo elements; Assinar checks that both survive signing.
        /// </summary>
        const string Entrada = "<Selos>\n  <Selo>ABC123</Selo>\n  <Selo>DEF456</Selo>\n</Selos>\n";

        /// <summary>
        /// If certmgr fails here, the Assert throws and the type initializer fails, so no test in
        /// the class runs.
        /// </summary>
        static AssinadorTests()
        {
            AdicionarCertificado("Com Chave", true);
            AdicionarCertificado("Sem Chave", false);
        }

        // Cria um certificado e o adiciona ao repositorio "My" do mono, com ou sem a chave privada
        static void AdicionarCertificado(string nome, bool comChave)
        {
            RSA rsa;
            RSAParameters p;
            // O mono (btls) nao aceita a chave privada quando um dos seus numeros e mais curto que o tamanho padrao
            do
            {
                rsa = RSA.Create(2048);
                p = rsa.ExportParameters(true);
            } while (new[] { p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }.Any(b => b[0] == 0));

            CertificateRequest req = new CertificateRequest("CN=" + nome, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            string arquivo = Path.Combine(Home, nome + (comChave ? ".pfx" : ".cer"));
            // The .pfx is protected with "senha", the same password passed to certmgr with -p. The
            // .cer holds only the public certificate, so "Sem Chave" ends up in the store without
            // a private key.
            File.WriteAllBytes(arquivo, comChave ? cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, "senha") : cert.Export(X509ContentType.Cert));

            ProcessStartInfo psi = new ProcessStartInfo("certmgr", "-add -c " + (comChave ? "-p senha " : "") + "My \"" + arquivo + "\"") { RedirectStandardOutput = true };
            psi.Environment["HOME"] = Home;
            using Process proc = Process.Start(psi);
            // Stdout is drained before WaitForExit so that a full output pipe cannot block
            // certmgr.
            proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            Assert.Equal(0, proc.ExitCode);
        }

        // Executa o programa na pasta e devolve o codigo gravado em ws_retorno.cer ("" se nenhum);
        // certificado: nome do certificado a escolher na lista, ou null para uma resposta vazia
        static string Executar(string pasta, string operacao, string entrada, string saida, string certificado = null)
        {
            // The entrada and saida names are appended without quotes, so they must not contain
            // spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + operacao + " -entrada=" + entrada + " -saida=" + saida)
            {
                WorkingDirectory = pasta,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            psi.Environment["HOME"] = Home;
            using Process proc = Process.Start(psi);
            // With no certificate to pick, an empty line is sent at once, and the console
            // selection treats it as a cancel.
            if (certificado == null)
            {
                proc.StandardInput.WriteLine();
                proc.StandardInput.Close();
            }
            string linha;
            while ((linha = proc.StandardOutput.ReadLine()) != null)
            {
                // The selection list prints lines such as "2 - CN=Sem Chave (validade: ...)".
                // Split(' ')[0] turns that line into "2", which is written back as the answer.
                if (certificado != null && linha.Contains(" - CN=" + certificado + " ("))
                {
                    proc.StandardInput.WriteLine(linha.Split(' ')[0]);
                    proc.StandardInput.Close();
                }
            }
            proc.WaitForExit();
            string retorno = Path.Combine(pasta, "ws_retorno.cer");
            // If the program wrote no ws_retorno.cer, the result is "".
            return File.Exists(retorno) ? File.ReadAllText(retorno).Trim() : "";
        }

        static string NovaPasta()
        {
            string pasta = Directory.CreateTempSubdirectory("assinador").FullName;
            File.WriteAllText(Path.Combine(pasta, "in.xml"), Entrada);
            return pasta;
        }

        [Fact]
        public void Assinar()
        {
            string pasta = NovaPasta();
            Assert.Equal("2", Executar(pasta, "-assinar", "in.xml", "out.xml", "Com Chave"));
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(pasta, "out.xml"));
            Assert.Equal(2, doc.GetElementsByTagName("Selo").Count);
            Assert.Single(doc.DocumentElement.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#"));

            // No certificate is chosen here, which gives 8. Picking the certificate without a
            // private key gives 1.
            Assert.Equal("8", Executar(pasta, "-assinar", "in.xml", "out8.xml"));
            Assert.Equal("1", Executar(pasta, "-assinar", "in.xml", "out1.xml", "Sem Chave"));
        }

        [Fact]
        public void Verificar()
        {
            string pasta = NovaPasta();
            Assert.Equal("2", Executar(pasta, "-assinar", "in.xml", "ass.xml", "Com Chave"));
            Assert.Equal("4", Executar(pasta, "-verificar", "ass.xml", "v.xml"));
            // Verificar de novo com a mesma saida regrava o .cer
            Assert.Equal("4", Executar(pasta, "-verificar", "ass.xml", "v.xml"));
            // v.xml.cer holds the signer certificate in base64, and its subject must be the
            // certificate chosen when signing.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(File.ReadAllText(Path.Combine(pasta, "v.xml.cer"))));
            Assert.Equal("CN=Com Chave", cert.Subject);
            // A successful verification also leaves a file in mono's Recip store under HOME.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Home, ".config/.mono/certs/Recip")));

            string assinado = File.ReadAllText(Path.Combine(pasta, "ass.xml"));
            // Changing one Selo value after signing must fail verification with 5.
            File.WriteAllText(Path.Combine(pasta, "alterado.xml"), assinado.Replace("ABC123", "ABC124"));
            Assert.Equal("5", Executar(pasta, "-verificar", "alterado.xml", "a.xml"));

            Assert.Equal("6", Executar(pasta, "-verificar", "in.xml", "n.xml"));

            // Cuts from "<Signature" through the 12 characters of "</Signature>". The copy goes
            // before </Selos>, so the document has two signatures, which gives 7.
            string assinatura = assinado.Substring(assinado.IndexOf("<Signature"), assinado.IndexOf("</Signature>") + 12 - assinado.IndexOf("<Signature"));
            File.WriteAllText(Path.Combine(pasta, "duas.xml"), assinado.Replace("</Selos>", assinatura + "</Selos>"));
            Assert.Equal("7", Executar(pasta, "-verificar", "duas.xml", "d.xml"));
        }

        [Fact]
        public void Criptografar()
        {
            string pasta = NovaPasta();
            Assert.Equal("9", Executar(pasta, "-criptografar", "in.xml", "enc.xml", "Com Chave"));
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(pasta, "enc.xml"));
            Assert.Equal("EncryptedData", doc.DocumentElement.LocalName);
            Assert.Empty(doc.GetElementsByTagName("Selos"));

            File.WriteAllText(Path.Combine(pasta, "outro.xml"), "<Outro><Selo>1</Selo></Outro>");
            // A root element other than Selos is rejected with 11.
            Assert.Equal("11", Executar(pasta, "-criptografar", "outro.xml", "enc11.xml", "Com Chave"));
        }

        [Fact]
        public void Descriptografar()
        {
            string pasta = NovaPasta();
            Assert.Equal("9", Executar(pasta, "-criptografar", "in.xml", "enc.xml", "Com Chave"));
            // Decryption finds the private key of "Com Chave" in the store, and the result must
            // match Entrada once both are trimmed.
            Assert.Equal("13", Executar(pasta, "-descriptografar", "enc.xml", "dec.xml"));
            Assert.Equal(Entrada.Trim(), File.ReadAllText(Path.Combine(pasta, "dec.xml")).Trim());

            // Encrypting with the certificate that has no key still gives 9, because encryption
            // only needs the public key. Decrypting that output gives 14.
            Assert.Equal("9", Executar(pasta, "-criptografar", "in.xml", "encsem.xml", "Sem Chave"));
            Assert.Equal("14", Executar(pasta, "-descriptografar", "encsem.xml", "dec14.xml"));
            Assert.Equal("12", Executar(pasta, "-descriptografar", "naoexiste.xml", "dec12.xml"));
        }

        [Fact]
        public void ArgumentosInvalidos()
        {
            // An unknown operation writes no ws_retorno.cer.
            Assert.Equal("", Executar(NovaPasta(), "-outra", "in.xml", "out.xml"));
        }
    }
}
