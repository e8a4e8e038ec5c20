/*
 * Runs one XML operation from the command line and records its numeric result. Main expects
 * exactly three arguments: an operation flag, then "-entrada=path" and "-saida=path" in that
 * order. It passes both paths to an Assina instance and calls the matching method. It then writes
 * the returned code into ws_retorno.cer in the working directory.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;

/*
O Programa tem que receber os seguintes parametros: Operação a ser executada, caminho do arquivo de entrada, caminho do arquivo de saída
Operações podem ser: -assinar, -verificar, -criptografar, -descriptografar
Exemplo de entrada: -assinar -entrada="./arquivoIn.xml" -saida="./arquivoOut.xml"
*/

namespace Assinador
{
    class Program
    {

        static void Main(string[] args)
        {
            String[] param, param2;

            int Retorno = 0;

            char delimiterChar = '=';

            Console.WriteLine("NORTEVIA SOLUCOES");
            
            // With any other argument count only the banner is printed, and the result file is
            // left as it was.
            if (args.Length == 3)
            {
                Assina Assinador = new Assina();
                // Deleting first means the file, although opened in append mode below, holds only
                // this run's code.
                if (File.Exists("ws_retorno.cer"))
                {
                    File.Delete("ws_retorno.cer");
                }
                StreamWriter result = new StreamWriter("ws_retorno.cer", true, Encoding.UTF8);
                

                if (args[0] == "-assinar" || args[0] == "-verificar" || args[0] == "-criptografar" || args[0] == "-descriptografar")
                {
                    // Splitting on '=' turns "-entrada=./in.xml" into "-entrada" and "./in.xml";
                    // only the text between the first and second '=' becomes the path.
                    param = args[1].Split(delimiterChar);
                    param2 = args[2].Split(delimiterChar);

                    if (param[0] == "-entrada" && param2[0] == "-saida")
                    { 
                        switch (args[0])
                        {
                            case "-assinar":
                                Assinador.entrada = param[1];
                                Assinador.saida = param2[1];
                                // Returns 2 when the signed file is saved, 1 when the certificate
                                // has no private key, and 3 or 8 on exceptions.
                                Retorno = Assinador.assinar();
                                // This is the Write(format, arg) overload; the digits contain no
                                // placeholder, so only the code is written and no newline follows.
                                result.Write(Retorno.ToString(), Environment.NewLine);
                                result.Close();
                                break;
                            case "-verificar":
                                Assinador.entrada = param[1];
                                Assinador.saida = param2[1];
                                // Returns 4 for valid, 5 for invalid or any error, 6 for no
                                // Signature, and 7 for several.
                                Retorno = Assinador.verificaAssinatura();
                                result.Write(Retorno.ToString(), Environment.NewLine);
                                result.Close();
                                break;
                            case "-criptografar":
                                Assinador.entrada = param[1];
                                Assinador.saida = param2[1];
                                // Returns 9 on success, 8 when certificate selection fails, 11
                                // without a Selos element, and 10 otherwise.
                                Retorno = Assinador.criptografar();
                                result.Write(Retorno.ToString(), Environment.NewLine);
                                result.Close();
                                break;
                            case "-descriptografar":
                                Assinador.entrada = param[1];
                                Assinador.saida = param2[1];
                                // Returns 13 on success, 14 when decryption fails, and 12 on load
                                // errors.
                                Retorno = Assinador.descriptografar();
                                result.Write(Retorno.ToString(), Environment.NewLine);
                                result.Close();
                                break;
                        }
                    }
                }
            }
        }
    }
}
