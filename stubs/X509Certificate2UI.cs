/*
Substituto de console para o dialogo de selecao de certificados do Windows (X509Certificate2UI),
que no Mono lanca NotImplementedException. Compilado apenas fora do Windows (ver Assinador.csproj).
Lista os certificados numerados a partir de 1 e le o numero escolhido da entrada padrao;
resposta vazia, invalida ou ausente devolve uma colecao vazia, como o Cancelar do dialogo.
*/

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// Ignores selectionFlag and returns at most one certificate, even where Windows allows
        /// MultiSelection.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selecionados = new X509Certificate2Collection();

            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
            {
                Console.WriteLine("{0} - {1} (validade: {2} a {3})", i + 1, certificates[i].Subject, certificates[i].NotBefore, certificates[i].NotAfter);
            }

            // Lê o número do certificado escolhido
            string resposta = Console.ReadLine();
            int numero;
            if (int.TryParse(resposta, out numero) && numero >= 1 && numero <= certificates.Count)
            {
                selecionados.Add(certificates[numero - 1]);
            }

            return selecionados;
        }
    }
}
