/*
 * Converts the integrator's generic NFS-e requests into 2.04-style XML that also carries the
 * IBS/CBS groups, posts it to a municipal SOAP service, and rebuilds the service's reply as the
 * integrator's response XML. The send, query and cancel operations follow one pattern. A Converte*
 * method maps the request, XmlSerializer writes it, Replace calls drop namespace declarations, and
 * Transmite wraps the text in a SOAP envelope and posts it. Replies that come back HTML-escaped
 * are unescaped and cut out, and answers are assembled by string concatenation from the first
 * matching elements. Per-CNPJ settings read through BuscaComplementosConfigurador choose
 * synchronous sending, RPS prefixes, series override, ISS rounding and timeouts. Send results are
 * written to files under a relative controle directory and read back later by the query
 * operations, so a query in synchronous mode or by RPS depends on an earlier send from the same
 * working directory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfse_ipm_atendenet_204_rtc;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using System.Reflection;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao. The instance fields protocolo and numeroNfse are
    /// written as side effects of the operations, so calls made concurrently on one instance share
    /// them.
    /// </summary>
    public class plugin_ipm_atendenet_204_rtc : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Used only as the version label in VersaoFormatada, which every operation writes to the
        /// log at its start.
        /// </summary>
        private const string VERSAONOVA = "5";
        
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
		private const string CABECALHO = "<cabecalho versao=\"2.04\"><versaoDados>2.04</versaoDados><cabecalho>";

		/// <summary>
		/// Produces text of the form "v5 dd/MM/yyyy HH:mm:ss" from the linker time stamp of the
		/// running assembly. Because GetBuildDate opens the assembly file, every call to this
		/// method, and so every logged operation, reads the DLL from disk.
		/// </summary>
		public static string VersaoFormatada()
        {
            var dteBuilt = GetBuildDate(Assembly.GetExecutingAssembly());
            return string.Format("v{0} {1}", VERSAONOVA, dteBuilt.ToString("dd/MM/yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Reads the first 2048 bytes of the assembly file and takes the PE link time stamp from
        /// them. The file is opened with FileShare.Read, so a loaded, running DLL can still be
        /// read.
        /// </summary>
        private static DateTime GetBuildDate(Assembly assembly)
        {
            byte[] buffer = new byte[2048];
            using (var stream = new FileStream(assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Read(buffer, 0, buffer.Length);
            }

            // Offset 60 (0x3C) of a PE file holds the offset of the PE header. The time stamp sits
            // 8 bytes past it: 4 bytes of signature, 2 of machine type and 2 of section count.
            int peHeaderOffset = BitConverter.ToInt32(buffer, 60);
            // If peHeaderOffset is above 2036, this reads past the 2048-byte buffer and ToInt32
            // throws ArgumentException.
            int secondsSince1970 = BitConverter.ToInt32(buffer, peHeaderOffset + 8);

            // The stamp counts seconds since the Unix epoch in UTC, so it is added to 1970-01-01
            // UTC and then shown in the machine's local time zone.
            DateTime published = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return published.AddSeconds(secondsSince1970).ToLocalTime();
        }

        /// <summary>
        /// Gives the same address template for production and homologation, so both environments
        /// reach the same endpoint. The segment in angle brackets is returned exactly as written.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://<municipio>.atende.net/?pg=services&service=WNENotaFiscalEletronicaNfe";
            homologacao = "https://<municipio>.atende.net/?pg=services&service=WNENotaFiscalEletronicaNfe";
        }

        /// <summary>
        /// Set by BeltaroConsultarNfseRps from the Protocolo stored in a control file, then
        /// embedded in the ConsultarLoteRps request that method builds by hand.
        /// </summary>
        private string protocolo;
        /// <summary>
        /// Set by the synchronous send to the NFS-e number it read from the reply. Locals with the
        /// same name in MontaCompNfse and MontaRetCancelamento hide this field inside those
        /// methods.
        /// </summary>
        private string numeroNfse;

        /// <summary>
        /// Has the RemoteCertificateValidationCallback signature. It logs the server certificate's
        /// subject and accepts the certificate only when the TLS stack reported no policy errors at
        /// all.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

		// ========= EnviarLoteRps =======================================================================================
		public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
			// GetComplemento turns any lookup failure into an empty string, so a missing setting
			// falls through. EnvioTeste "1" or "2" always sends through the synchronous operation,
			// which also places an EnvioTeste element in the request.
			string envioTeste = GetComplemento(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnvioTeste");
			if (envioTeste == "1" || envioTeste == "2")
			{
				BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 5, ref resposta);
				return;
			}

			// Unlike the EnvioTeste lookup, this call is not wrapped, so a failure reading the
			// setting propagates to the caller. The value is trimmed and lower-cased, so "Sim" or
			// " SIM " also selects the synchronous path.
			if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "envioSincrono").Trim().ToLower().Equals("sim"))
			{
				BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 5, ref resposta);
				return;
			}

            nfsecomum.Log.WriteLine("plugin_ipm_atendenet_204_rtc BeltaroEnviarLoteRps " + VersaoFormatada());

			// The integrator's lot is mapped first. ArgumentExceptions for a missing IBSCBS group
			// or tpRetPisCofins come out of this call uncaught. The 512000 passed to MemoryStream
			// is only an initial capacity, and the stream grows for larger lots.
			nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio env = ConverteEnviarLoteRpsEnvio(envio);
			Stream myStream = new System.IO.MemoryStream(512000);
			XmlSerializer x = new XmlSerializer(typeof(nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio));
            x.Serialize(myStream, env);

            // The stream has to be rewound after Serialize before its bytes can be copied out. The
            // whole buffer is then decoded as UTF-8, which matches the serializer's default
            // encoding.
            myStream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new Byte[myStream.Length];
            myStream.Read(bytes, 0, (int)myStream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);

			// A non-empty rpsFormatado value is put in front of the first RPS number and every Rps
			// Id through formataNumeroRpsEnvio. The same value must be used later so that
			// BeltaroConsultarNfseRps can rebuild the control-file key.
			string formatarRPS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "rpsFormatado").Trim();
			if (formatarRPS.Length >= 1)
				xml = formataNumeroRpsEnvio(xml, formatarRPS);

			// From here on, the text that is sent is documentoXML.OuterXml, not the serializer
			// output. The exact-match Replace of the root tag below relies on the root attributes
			// staying in the order the serializer wrote them.
			XmlDocument documentoXML = Funcoes.FunGenericas.CriaXmlDocument(xml);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);
            // Certificate details are logged only when one was supplied. Transmite still adds the
            // certificate to the request whenever the URL is https.
            if (certificado != null)
            {
				nfsecomum.Log.WriteLine("certificado versao:" + certificado.Version);
                nfsecomum.Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
            }
            xml = documentoXML.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);
 
			// Without Credenciais the user and password stay empty, and Transmite still sends a
			// Basic Authorization header built from ":" alone.
			string usuario = "";
			string senha = "";
			if (envio.Credenciais != null)
			{
				usuario = envio.Credenciais.Usuario;
				senha = envio.Credenciais.Senha;
			}

            
            //correcao para nao dar erro Web Service Inválido
			xml = xml.Replace("<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsEnvio>");

			// Transmite has no try/catch. Network failures and HTTP error statuses (GetResponse
			// throws WebException) leave this method as exceptions, before the reply handling
			// below runs.
			string respPrefeitura = Transmite(url, certificado, "RecepcionarLoteRps", usuario, senha, xml, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respPrefeitura);

            // The service may return its answer HTML-escaped inside the SOAP body. Unescaping &lt;
            // and &gt; (but not &amp;) and cutting from the first opening tag to the end of the
            // last closing tag leaves a standalone document. 24 is the length of
            // "</EnviarLoteRpsResposta>". If the opening tag is missing, IndexOf gives -1 and
            // Substring throws outside the try.
            if (respPrefeitura.Contains("&lt;") || respPrefeitura.Contains("&gt;"))
            {
                respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">");
                int pos = respPrefeitura.IndexOf("<EnviarLoteRpsResposta");
                respPrefeitura = respPrefeitura.Substring(pos);

                int fim = respPrefeitura.LastIndexOf("</EnviarLoteRpsResposta>") + 24;
                respPrefeitura = respPrefeitura.Substring(0, fim);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + respPrefeitura);
            }


            // Assigned only on the success branch, which is the only branch that reads it.
            string dataRecebimento;
            XmlDocument documentoXMLpref = new XmlDocument();
            try
            {
                // Everything from parsing onward is guarded. Any failure, including a reply that
                // is not XML or a missing expected element, produces the generic E99 reply in the
                // catch.
                documentoXMLpref.LoadXml(respPrefeitura);
               
                //IdentifANDO ERRO DE SCHEMA NO XML DE RETORNO
                XmlNodeList nodeCodigo = documentoXMLpref.GetElementsByTagName("Codigo", "*");
                // The "*" namespace argument matches elements in any namespace, so the lookups
                // work whether or not the reply uses the ABRASF default namespace.
                XmlNodeList nodeMsg = documentoXMLpref.GetElementsByTagName("Mensagem", "*");
                XmlNodeList nodeCorrecao = documentoXMLpref.GetElementsByTagName("Correcao", "*");
                XmlNodeList nodeProtocolo = documentoXMLpref.GetElementsByTagName("Protocolo", "*");
                XmlNodeList nodeDataRecebimento = documentoXMLpref.GetElementsByTagName("DataRecebimento", "*");
                XmlNodeList nodeNumerolote = documentoXMLpref.GetElementsByTagName("NumeroLote", "*");
                XmlNodeList listaMsgRetorno = documentoXMLpref.GetElementsByTagName("MensagemRetorno", "*");
                // Any element named Codigo marks the reply as an error. Only the first Codigo,
                // Mensagem and Correcao are reported. If Mensagem or Correcao is absent, indexing
                // [0] yields null and the catch replaces the result with E99.
                if (nodeCodigo != null && nodeCodigo.Count > 0)
                {
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + nodeCodigo[0].InnerText + 
                       "</Codigo><Mensagem>" + nodeMsg[0].InnerText +
                       "</Mensagem><Correcao>" + nodeCorrecao[0].InnerText +
                       "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else if (listaMsgRetorno != null && listaMsgRetorno.Count > 0 && nodeProtocolo != null && nodeProtocolo.Count > 0)
                {
                    listaMsgRetorno = documentoXMLpref.GetElementsByTagName("MensagemRetorno", "*");
					nfsecomum.Log.WriteLine("try3");
					respPrefeitura = "";
					foreach (XmlNode no in listaMsgRetorno)
					{
						nfsecomum.Log.WriteLine("try4");
						respPrefeitura += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText +
							"</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText +
							"</Mensagem><Correcao>" + no.ChildNodes.Item(2).InnerText +
							"</Correcao></MensagemRetorno>";
					}
					resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                        respPrefeitura + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // tratamento do retorno do webservice
                    dataRecebimento = nodeDataRecebimento[0].InnerText;
                    // Replacing the space with T turns a date such as "yyyy-MM-dd HH:mm:ss" into
                    // the xsd:dateTime shape "yyyy-MM-ddTHH:mm:ss" expected in DataRecebimento.
                    dataRecebimento = dataRecebimento.Replace(" ", "T");
                    // The success reply copies the prefecture's NumeroLote, the adjusted date and
                    // Protocolo. The Protocolo stored in the control file written below is what
                    // BeltaroConsultarNfseRps later sends back to the service.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + nodeNumerolote[0].InnerText +
                    "</NumeroLote><DataRecebimento>" + dataRecebimento +
                    "</DataRecebimento><Protocolo>" + nodeProtocolo[0].InnerText +
                    "</Protocolo></EnviarLoteRpsResposta>";
                
					// The sent XML is parsed again only to recover the RPS number for the file
					// key. Only the first RPS of a lot gets a control file.
					XmlDocument env_doc = new XmlDocument();
					env_doc.LoadXml(xml);
					XmlNodeList env_nodeNumerorps = env_doc.GetElementsByTagName("Numero", "*");
                    // para o consultar notas
                    if (!Directory.Exists("controle"))
						Directory.CreateDirectory("controle");

                    var chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item  + ".NF" + env_nodeNumerorps[0].InnerText;
                    // A StreamWriter on an existing path overwrites it, so resending an RPS with
                    // the same number replaces its stored reply. The backslash separator builds a
                    // Windows-style path.
                    StreamWriter sw = new StreamWriter("controle" + "\\" + chave);
                    sw.WriteLine(respPrefeitura);
                    sw.Close();
                }
            }
            catch
            {
                // A bare catch keeps no exception detail in the reply. The diagnostics are only
                // the log lines written before the failure.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>plugin_ipm_atendenet_204_rtc</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
            // The declaration is added on every path, including the E99 reply, so the caller
            // always receives a declared UTF-8 document.
            resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + resposta;
}

// ========= EnviarLoteRpsSincrono ================================================================================
		public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {

            // Reached from BeltaroEnviarLoteRps or called directly. It uses the same converter and
            // serializer as the asynchronous send, then renames the root.
            nfsecomum.Log.WriteLine("plugin_ipm_atendenet_204_rtc BeltaroEnviarLoteRpsSincrono " + VersaoFormatada());
			nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio env = ConverteEnviarLoteRpsEnvio(envio);
			Stream myStream = new System.IO.MemoryStream(512000);
			XmlSerializer x = new XmlSerializer(typeof(nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio));
            x.Serialize(myStream, env);

            myStream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new Byte[myStream.Length];
            myStream.Read(bytes, 0, (int)myStream.Length);
			// The plain text Replace renames every occurrence of the substring, which covers both
			// the opening and closing root tags. For example, "<EnviarLoteRpsEnvio ...>" becomes
			// "<EnviarLoteRpsSincronoEnvio ...>".
			string xml = System.Text.Encoding.UTF8.GetString(bytes).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
			// Read again here because this method can also be called directly, not only through
			// BeltaroEnviarLoteRps.
			string envioTeste = GetComplemento(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnvioTeste");
			if (envioTeste == "1" || envioTeste == "2")
			{
				// Only the opening LoteRps tag contains "<LoteRps", because the closing tag starts
				// with "</". The EnvioTeste element is therefore inserted once, as the sibling
				// just before LoteRps inside the root.
				xml = xml.Replace("<LoteRps", "<EnvioTeste>" + envioTeste + "</EnvioTeste><LoteRps");
			}

			nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

			// The RPS prefix is applied after the root rename and the EnvioTeste insertion. It
			// changes only the first Numero and the Rps Id attributes.
			string rpsForm  = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "rpsFormatado").Trim();
			if (rpsForm.Length >= 1)
					xml = formataNumeroRpsEnvio(xml, rpsForm);

			XmlDocument documentoXML = Funcoes.FunGenericas.CriaXmlDocument(xml);
            // As in the asynchronous send, the transmitted text is the OuterXml of the document
            // built from the formatted string.
            xml = documentoXML.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);

			string usuario = "";
			string senha = "";
			if (envio.Credenciais != null)
			{
				usuario = envio.Credenciais.Usuario;
				senha = envio.Credenciais.Senha;
			}

            //correcao para nao dar erro Web Service Inválido
			xml = xml.Replace("<EnviarLoteRpsSincronoEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsSincronoEnvio>");

            // The synchronous operation answers with the issued NFS-e itself, not with a protocol
            // to poll later.
            string respPrefeitura = Transmite(url, certificado, "RecepcionarLoteRpsSincrono", usuario, senha, xml, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respPrefeitura);

            if (respPrefeitura.Contains("&lt;") || respPrefeitura.Contains("&gt;"))
            {
                respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">");
                int pos = respPrefeitura.IndexOf("<EnviarLoteRpsSincronoResposta");
                respPrefeitura = respPrefeitura.Substring(pos);

                // 32 is the length of "</EnviarLoteRpsSincronoResposta>", so the cut keeps the
                // closing tag. The same escaped-reply handling as the asynchronous send applies.
                int fim = respPrefeitura.LastIndexOf("</EnviarLoteRpsSincronoResposta>") + 32;
                respPrefeitura = respPrefeitura.Substring(0, fim);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + respPrefeitura);
            }

            try
            
            {
				// Parsing and every lookup sit in the try, so a malformed reply or a missing
				// element ends in the catch with the exception message in Correcao.
				XmlDocument documentoXMLpref = new XmlDocument();
                documentoXMLpref.LoadXml(respPrefeitura);
     
                // In the synchronous reply, the first Numero element is taken as the NFS-e number.
                // It is returned to the integrator as Protocolo and used as the control-file key,
                // and BeltaroConsultarLoteRps relies on that when it looks the file up by
                // Protocolo.
                XmlNodeList nodeprotocolo = documentoXMLpref.GetElementsByTagName("Numero", "*");
				// The reply's first DataEmissao is later returned as DataRecebimento, because the
				// synchronous answer carries no receipt date of its own.
				XmlNodeList nodeDataEmissao = documentoXMLpref.GetElementsByTagName("DataEmissao", "*");
				XmlNodeList nodeCodigoVerificacao = documentoXMLpref.GetElementsByTagName("CodigoVerificacao", "*");
				XmlNodeList nodeSerie = documentoXMLpref.GetElementsByTagName("Serie", "*");
				XmlNodeList nodeTipo = documentoXMLpref.GetElementsByTagName("Tipo", "*");
				// Success is decided only by whether some Numero element exists anywhere in the
				// reply. Otherwise the MensagemRetorno entries are copied as errors.
				if (nodeprotocolo != null && nodeprotocolo.Count > 0)
				{

					// This success reply declares iso-8859-1 while its text is built in a .NET
					// string. NumeroLote is taken, trimmed, from the integrator's request rather
					// than from the reply.
					resposta = "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" +
					envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote.Trim() +
					"</NumeroLote><DataRecebimento>" +
					nodeDataEmissao[0].InnerText.Trim() +
					"</DataRecebimento><Protocolo>" +
					nodeprotocolo[0].InnerText.Trim() +
					"</Protocolo></EnviarLoteRpsResposta>";

					if (!Directory.Exists("controle"))
						Directory.CreateDirectory("controle");

					// Keyed by NFS-e number, so BeltaroConsultarLoteRps in synchronous mode finds
					// this file through the Protocolo the integrator received.
					var chave =  envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + ".NF" + nodeprotocolo[0].InnerText.Trim();

					numeroNfse = nodeprotocolo[0].InnerText.Trim();
					StreamWriter sw = new StreamWriter("controle" + "\\" + chave);
					sw.WriteLine(respPrefeitura);
					sw.Close();
				}
				else
				{
					documentoXMLpref.LoadXml(respPrefeitura);
					// Each MensagemRetorno is read by position: Codigo, Mensagem and Correcao as
					// its first three children. If there are fewer than three, Item(2) is null and
					// the catch produces E99.
					XmlNodeList nodeMensagemRetorno = documentoXMLpref.GetElementsByTagName("MensagemRetorno", "*");
					respPrefeitura = "";
					foreach (XmlNode no in nodeMensagemRetorno)
					{
						// An empty Correcao is sent as "." so that the element never goes out
						// empty.
						var correcao = string.IsNullOrEmpty(no.ChildNodes.Item(2).InnerText) ? "." : no.ChildNodes.Item(2).InnerText;
						respPrefeitura += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText +
						"</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText +
						"</Mensagem><Correcao>" + correcao +
						"</Correcao></MensagemRetorno>";
					}
					// This error reply carries no XML declaration, unlike the success and
					// exception replies of the same method.
					resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
					respPrefeitura + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

				}
			}
            catch (System.Exception ex)
            {
                // The exception message goes into Correcao unescaped, so the caller sees the cause
                // directly in the reply.
                resposta = "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

		// ========= ConsultarLoteRps =====================================================================================
		public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            // Two ways to answer. In synchronous mode it reads the NFS-e stored by the synchronous
            // send. Otherwise, or when the stored file has no Numero, it asks the service with
            // ConsultarLoteRps.
            nfsecomum.Log.WriteLine("plugin_ipm_atendenet_204_rtc BeltaroConsultarLoteRps " + VersaoFormatada());
			nfse_ipm_atendenet_204_rtc.ConsultarLoteRpsEnvio env = ConverteConsultarLoteRpsEnvio(envio);

			// The CNPJ setting is the same envioSincrono switch the send checks. Both sides must
			// agree for the control file to exist.
			if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "envioSincrono").Trim().ToLower().Equals("sim"))
			{
                XmlNodeList nodeDataEmissao = null;
                XmlNodeList nodeNumero = null;
                XmlNodeList nodeSerie = null;
                XmlNodeList nodeCodigoVerificacao = null;
                string respPref = "";
                string sPath;

                var chave = env.Prestador.CpfCnpj.Item + ".NF" + env.Protocolo;
                sPath = "controle" + "\\" + chave;
                // If a directory named after the key exists, the file is looked for inside it.
                // Example: key "X.NF12" normally has no such directory, so the path read is
                // controle\X.NF12.
                if (!Directory.Exists(sPath))
                    sPath = "controle";

                nfsecomum.Log.WriteLine("Chave = " + chave);
                nfsecomum.Log.WriteLine("Diretorio = " + sPath);
                nfsecomum.Log.WriteLine("Diretorio Completo = " + sPath + "\\" + chave);
                
                try
                {
                	// A missing control file raises FileNotFoundException. The catch turns it into
                	// an E99 reply carrying the message and returns without calling the service.
                	StreamReader objReader = new StreamReader(sPath + "\\" + chave);
                	respPref = objReader.ReadToEnd();
                	objReader.Close();

                	XmlDocument documentoXMLpref = new XmlDocument();
                	documentoXMLpref.LoadXml(respPref);
					nodeDataEmissao = documentoXMLpref.GetElementsByTagName("DataEmissao", "*");
					nodeNumero = documentoXMLpref.GetElementsByTagName("Numero", "*");
					nodeSerie = documentoXMLpref.GetElementsByTagName("Serie", "*");
					nodeCodigoVerificacao = documentoXMLpref.GetElementsByTagName("CodigoVerificacao", "*");
                }
                catch (Exception ex)
                {
                    nfsecomum.Log.WriteLine(ex.Message);
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
					return;
                }

                // When the stored reply has no Numero, control falls through to the online query
                // below. nodeNumero[1] is taken as the RPS number and needs a second Numero
                // element, and this block is outside the try, so a missing one throws to the
                // caller.
                if (nodeNumero != null && nodeNumero.Count > 0)
                    {
						// Substring(0, 19) keeps "yyyy-MM-ddTHH:mm:ss" and drops any fraction or
						// offset that follows. A DataEmissao shorter than 19 characters throws
						// ArgumentOutOfRangeException here.
						string dataEmissaoFormatada = nodeDataEmissao[0].InnerText.Substring(0, 19).Trim();
						// Situacao 4, RPS Tipo 1 and Status 1 are fixed values. The emission date
						// fills DataEmissao of the NFS-e, DataEmissao of the RPS and Competencia
						// alike.
						resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
							"<Numero>" + nodeNumero[0].InnerText +
							"</Numero>" +
							"<CodigoVerificacao>" + nodeCodigoVerificacao[0].InnerText +
							"</CodigoVerificacao>" +
							"<DataEmissao>" + dataEmissaoFormatada +
							"</DataEmissao>" +
							"<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nodeNumero[1].InnerText +
							"</Numero><Serie>" + nodeSerie[0].InnerText +
							"</Serie><Tipo>1</Tipo>" +
	               			"</IdentificacaoRps><DataEmissao>" + dataEmissaoFormatada +
	               			"</DataEmissao>" +
							"<Status>1</Status>" +
	               			"</Rps>" +
	               			"<Competencia>" + dataEmissaoFormatada +
	               			"</Competencia>" +
	               			"</InfDeclaracaoPrestacaoServico>" +
	               			"</DeclaracaoPrestacaoServico>" +
						"</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

						return;
					}
			}
			// Online path: the converted query is serialized the same way as the send, with the
			// root's namespace declarations removed before Transmite.
			Stream myStream = new System.IO.MemoryStream(512000);
            XmlSerializer x = new XmlSerializer(typeof(nfse_ipm_atendenet_204_rtc.ConsultarLoteRpsEnvio));
            x.Serialize(myStream, env);

            myStream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new Byte[myStream.Length];
            myStream.Read(bytes, 0, (int)myStream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

			string usuario = "";
			string senha = "";
			if (envio.Credenciais != null)
			{
				usuario = envio.Credenciais.Usuario;
				senha = envio.Credenciais.Senha;
			}

			//correcao para nao dar erro Web Service Inválido
			xml = xml.Replace("<ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarLoteRpsEnvio>");

			string respPrefeitura = Transmite(url, certificado, "ConsultarLoteRps", usuario, senha, xml, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respPrefeitura);

            if (respPrefeitura.Contains("&lt;") || respPrefeitura.Contains("&gt;"))
            {
                respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">");
                int pos = respPrefeitura.IndexOf("<ConsultarLoteRpsResposta");
                respPrefeitura = respPrefeitura.Substring(pos);

                // 27 is the length of "</ConsultarLoteRpsResposta>", so the cut keeps the closing
                // tag.
                int fim = respPrefeitura.LastIndexOf("</ConsultarLoteRpsResposta>") + 27;
                respPrefeitura = respPrefeitura.Substring(0, fim);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + respPrefeitura);
            }


			string rpsFormatado = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "rpsFormatado").Trim();
			
			try
            {
                XmlDocument doc = new XmlDocument();
                XmlNodeList nodeNumeroNfse = null;
                
				doc.LoadXml(respPrefeitura);
                // Any Numero element counts as a processed lot. MontaCompNfse then builds a single
                // CompNfse from the first NFS-e in the reply.
                nodeNumeroNfse = doc.GetElementsByTagName("Numero", "*");
				if (nodeNumeroNfse != null && nodeNumeroNfse.Count > 0)
                {
                    string compNfse =  MontaCompNfse(respPrefeitura, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    // Situacao 4 accompanies the NFS-e list. Error lists get 3 and exceptions get
                    // 1, so the caller can tell the three outcomes apart.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + compNfse + "</ListaNfse></ConsultarLoteRpsResposta>";
				}
				else
				{
					XmlNodeList mensagemRetorno = doc.GetElementsByTagName("MensagemRetorno", "*");
					string xmlRetorno = "";
					foreach (XmlNode no in mensagemRetorno)
					{
						// As in the synchronous send, an empty Correcao becomes "." and a
						// MensagemRetorno with fewer than three children ends in the catch.
						var correcao = string.IsNullOrEmpty(no.ChildNodes.Item(2).InnerText) ? "." : no.ChildNodes.Item(2).InnerText;
						xmlRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText +
						"</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText +
						"</Mensagem><Correcao>" + correcao +
						"</Correcao></MensagemRetorno>";
					}
					resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" +
					xmlRetorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
				}
			}
            catch (System.Exception ex)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                // ex.ToString() puts the type, message and stack trace into Correcao, a much
                // longer text than the ex.Message used by the send operations.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>" + ex.ToString() + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

        }

		// ========= ConsultarNfseRps =====================================================================================
		public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
			// Read before the conversion because the control-file key below depends on it.
			string rpsFormatado = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "rpsFormatado").Trim();

			nfsecomum.Log.WriteLine("plugin_ipm_atendenet_204_rtc BeltaroConsultarNfseRps " + VersaoFormatada());
			nfse_ipm_atendenet_204_rtc.ConsultarNfseRpsEnvio env = ConverteConsultarNfseRpsEnvio(envio);
            
            String respPref = "";
            // The key must equal the one written by BeltaroEnviarLoteRps: the first Numero of the
            // sent XML, including any rpsFormatado prefix and the zeros formataNumeroRpsEnvio puts
            // after it. The synchronous send keys its files by NFS-e number, so its files are not
            // found here.
            var chave = env.Prestador.CpfCnpj.Item + ".NF" + (rpsFormatado.Length >= 1 ? rpsFormatado + env.IdentificacaoRps.Numero.PadLeft(5, '0') : env.IdentificacaoRps.Numero);
            string sPath;
            sPath = "controle" + "\\" + chave;
            // Same lookup rule as BeltaroConsultarLoteRps: a directory named after the key is used
            // only if it exists, and otherwise the file sits directly in controle.
            if (!Directory.Exists(sPath))
                sPath = "controle";

            nfsecomum.Log.WriteLine("Chave = " + chave);
            nfsecomum.Log.WriteLine("Diretorio = " + sPath);
            nfsecomum.Log.WriteLine("Diretorio Completo = " + sPath + "\\" + chave);

            try 
            {
                    // Reads the reply stored by the asynchronous send. A missing file, unparsable
                    // content or a missing Protocolo (listacomp[0] is null) all end in the E99
                    // reply, and the service is not called.
                    StreamReader objReader = new StreamReader(sPath + "\\" + chave);
                    respPref = objReader.ReadToEnd();
                    nfsecomum.Log.WriteLine("Resp Protocolo = " + respPref);
                    objReader.Close();

                    XmlDocument xmldocPref = new XmlDocument();
                    xmldocPref.LoadXml(respPref);
                    XmlNodeList listacomp = xmldocPref.GetElementsByTagName("Protocolo", "*");

                    // The protocol goes into the instance field because the request built next
                    // reads it from there.
                    protocolo = listacomp[0].InnerText;
                    nfsecomum.Log.WriteLine("Protocolo = " + protocolo);
            } 
            catch (Exception ex) 
            {
                    nfsecomum.Log.WriteLine(ex.Message);
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                    return;
            }

			// The query by RPS is answered by asking for the lot with the stored protocol. The
			// request is built by hand, always with a Cnpj element. Its plain "<?xml
			// version=\"1.0\"?>" declaration is the exact form that Transmite removes from the
			// SOAP body.
			string xml = "<?xml version=\"1.0\"?>" +
				"<ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
				"<Prestador>" +
				"<CpfCnpj>" +
				"<Cnpj>" + env.Prestador.CpfCnpj.Item + "</Cnpj>" +
				"</CpfCnpj> " +
				"<InscricaoMunicipal>" + env.Prestador.InscricaoMunicipal + "</InscricaoMunicipal>" +
				"</Prestador>" +
				"<Protocolo>" + protocolo + "</Protocolo>" +
				"</ConsultarLoteRpsEnvio>";

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);
            
			string usuario = "";
			string senha = "";
			if (envio.Credenciais != null)
			{
				usuario = envio.Credenciais.Usuario;
				senha = envio.Credenciais.Senha;
			}

			//correcao para nao dar erro Web Service Inválido
			xml = xml.Replace("<ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarLoteRpsEnvio>");

			string respPrefeitura = Transmite(url, certificado, "ConsultarLoteRps", usuario, senha, xml, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respPrefeitura);

            // The layoutBiguacuSC setting only chooses which escaped root element to cut out of
            // the reply. With "sim" the service is expected to answer with
            // ConsultarNfseRpsResposta, and otherwise with ConsultarLoteRpsResposta.
            var layoutBiguacu = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "layoutBiguacuSC").Trim().ToLower();
            if(layoutBiguacu.Equals("sim"))
            {
				if (respPrefeitura.Contains("&lt;") || respPrefeitura.Contains("&gt;"))
                {
	                respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">");
	                int pos = respPrefeitura.IndexOf("<ConsultarNfseRpsResposta");
	                respPrefeitura = respPrefeitura.Substring(pos);

	                // "</ConsultarNfseRpsResposta>" has 27 characters, the same length as the lot
	                // reply's closing tag used in the other branch.
	                int fim = respPrefeitura.LastIndexOf("</ConsultarNfseRpsResposta>") + 27;
	                respPrefeitura = respPrefeitura.Substring(0, fim);
	                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + respPrefeitura);
	            }
            }
            else
            {
	            if (respPrefeitura.Contains("&lt;") || respPrefeitura.Contains("&gt;"))
	            {
	                respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">");
	                int pos = respPrefeitura.IndexOf("<ConsultarLoteRpsResposta");
	                respPrefeitura = respPrefeitura.Substring(pos);

	                int fim = respPrefeitura.LastIndexOf("</ConsultarLoteRpsResposta>") + 27;
	                respPrefeitura = respPrefeitura.Substring(0, fim);
	                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + respPrefeitura);
	            }
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNodeList nodeNumeroNfse = null;
                
				// Both layouts are parsed the same way. Any Numero means the NFS-e was found.
				doc.LoadXml(respPrefeitura);
                nodeNumeroNfse = doc.GetElementsByTagName("Numero", "*");
				if (nodeNumeroNfse != null && nodeNumeroNfse.Count > 0)
                {
                    string compNfse =  MontaCompNfse(respPrefeitura, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
					// No Situacao here: the ConsultarNfseRps reply shape wraps the CompNfse
					// directly, without a ListaNfse.
					resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					compNfse + "</ConsultarNfseRpsResposta>";

				}
				else
				{
					XmlNodeList mensagemRetorno = doc.GetElementsByTagName("MensagemRetorno", "*");
					string xmlRetorno = "";
					foreach (XmlNode no in mensagemRetorno)
					{
						// Unlike the other query paths, an empty Correcao is copied as is. A
						// MensagemRetorno with fewer than three children makes Item(2) null and
						// ends in the catch.
						xmlRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText +
						"</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText +
						"</Mensagem><Correcao>" + no.ChildNodes.Item(2).InnerText +
						"</Correcao></MensagemRetorno>";
					}
					resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
					xmlRetorno + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
				}
			}
            catch (System.Exception ex)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>" + ex.ToString() + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Builds one CompNfse from the first NFS-e in the reply, reading values by element name
        /// and position, and throws when an expected element is missing. The callers run it inside
        /// their try blocks.
        /// </summary>
        private string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument docXML = new XmlDocument();
            docXML.LoadXml(respPrefeitura);
            XmlNodeList nodeNumeroNfse = docXML.GetElementsByTagName("Numero", "*");
            XmlNodeList nodeCodVerificacao = docXML.GetElementsByTagName("CodigoVerificacao", "*");
            // The overload without a namespace argument matches the qualified name. A reply that
            // writes these elements with a prefix such as "ns:IdentificacaoRps" yields empty lists
            // and a NullReferenceException below.
            XmlNodeList nodeIdRps = docXML.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList nodeDeclaracao = docXML.GetElementsByTagName("DeclaracaoPrestacaoServico");
            XmlNodeList nodeData = docXML.GetElementsByTagName("DataEmissao");
            XmlNodeList nodeOptanteSimples = docXML.GetElementsByTagName("OptanteSimplesNacional", "*");

            // XmlDocument discards whitespace-only text by default, so ChildNodes[0], [1] and [2]
            // are the Numero, Serie and Tipo elements when the reply lists them in that order.
            string rpsNumero = nodeIdRps[0].ChildNodes[0].InnerText;
            string rpsSerie = nodeIdRps[0].ChildNodes[1].InnerText;
            string rpsTipo = nodeIdRps[0].ChildNodes[2].InnerText;
            rpsTipo = "1";
            if (rpsTipo == "-4") { rpsTipo = "2"; }
            if (rpsTipo == "-5") { rpsTipo = "3"; }
            string data = nodeData[0].InnerText;
            string numeroNfse = "";
			// With the CNPJ's numeroNotaPrefeitura flag set to "s", the number is kept as the
			// service sent it. Otherwise retornaNumeroNfse may drop a four-character prefix and
			// leading zeros.
			numeroNfse = VerificaNumeroNfseParam(cnpj, nodeNumeroNfse[0].InnerText);
            string incentivoFiscal = "2";
            // A date-only value gets midnight appended. Example: a 10-character "yyyy-MM-dd"
            // becomes "yyyy-MM-ddT00:00:00", while full date-times of 12 characters or more are
            // kept.
            if (data.Length < 12)
                data += "T00:00:00";
            string compNfse = "<CompNfse>" +
                "<Nfse><InfNfse>" +
                    "<Numero>" + numeroNfse + "</Numero>" +
                    "<CodigoVerificacao>" + nodeCodVerificacao[0].InnerText + "</CodigoVerificacao>" +
                    "<DataEmissao>" + data + "</DataEmissao>" +
                    "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" +
                    "<Rps>" +
                    "<IdentificacaoRps><Numero>" + rpsNumero + "</Numero>" +
                    "<Serie>" + rpsSerie + "</Serie>" +
                    "<Tipo>" + rpsTipo + "</Tipo>" +
                    "</IdentificacaoRps><DataEmissao>" + data + "</DataEmissao> <Status>1</Status>" +
                    "</Rps>" +
                    "<Competencia>" + data + "</Competencia>";
            // Defaults to 1. Only a reply value of exactly "0" maps to 2, and any other value or a
            // missing element leaves 1.
            string optanteSimples = "1";
            if (nodeOptanteSimples != null && nodeOptanteSimples.Count > 0)
            {
                if (nodeOptanteSimples[0].InnerText == "0")
                {
                    optanteSimples = "2";
                }
            }

            compNfse += "<OptanteSimplesNacional>" + optanteSimples + "</OptanteSimplesNacional>";

            compNfse += "<IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>";

            compNfse += "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

            return compNfse;
        }

		// ========= ConsultarNfse ========================================================================================
		public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
     		// The operation is not supported. The reply comes entirely from
     		// nfsecomum.Rotinas.OperacaoNaoImplementada.
     		resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("BeltaroConsultarNfse");
        }

		// ========= CancelarNfse =========================================================================================
		public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
			nfsecomum.Log.WriteLine("plugin_ipm_atendenet_204_rtc BeltaroCancelarNfse " + VersaoFormatada());
			// Conversion parses the NFS-e number with long.Parse, so a non-numeric number throws
			// FormatException before anything is sent.
			nfse_ipm_atendenet_204_rtc.CancelarNfseEnvio env = ConverteCancelarNfseEnvio(envio);
			Stream myStream = new System.IO.MemoryStream(512000);
			XmlSerializer x = new XmlSerializer(typeof(nfse_ipm_atendenet_204_rtc.CancelarNfseEnvio));
            x.Serialize(myStream, env);

            myStream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new Byte[myStream.Length];
            myStream.Read(bytes, 0, (int)myStream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);
            // Unlike the send paths, xml is not replaced with documentoXML.OuterXml, so the
            // serializer's text is what gets transmitted.
            XmlDocument documentoXML = Funcoes.FunGenericas.CriaXmlDocument(xml);
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);

			string usuario = "";
			string senha = "";
			if (envio.Credenciais != null)
			{
				usuario = envio.Credenciais.Usuario;
				senha = envio.Credenciais.Senha;
			}

			//correcao para nao dar erro Web Service Inválido
            xml = xml.Replace("<CancelarNfseEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<CancelarNfseEnvio>");

			// The CNPJ of IdentificacaoNfse selects the Timeout setting that Transmite applies.
			string respPrefeitura = Transmite(url, certificado, "CancelarNfse", usuario, senha, xml, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respPrefeitura);

            if (respPrefeitura.Contains("&lt;") || respPrefeitura.Contains("&gt;"))
            {
                respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">");
                int pos = respPrefeitura.IndexOf("<CancelarNfseResposta");
                respPrefeitura = respPrefeitura.Substring(pos);

                // 23 is the length of "</CancelarNfseResposta>", so the cut keeps the closing tag.
                int fim = respPrefeitura.LastIndexOf("</CancelarNfseResposta>") + 23;
                respPrefeitura = respPrefeitura.Substring(0, fim);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + respPrefeitura);
            }

            XmlDocument doc = new XmlDocument();
            try
            {
                XmlNodeList nodeNumeroNfse = null;
                
				doc.LoadXml(respPrefeitura);
                nodeNumeroNfse = doc.GetElementsByTagName("Numero", "*");
                // Any Numero element in the reply counts as a confirmed cancellation. The
                // confirmation is then built from the request's data, not from the reply.
                if (nodeNumeroNfse != null && nodeNumeroNfse.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(respPrefeitura, envio) + "</CancelarNfseResposta>";
                }
                else
                {
                    // Error details come from Resultado elements when present, otherwise from
                    // MensagemRetorno. A reply with neither gets the default code 99 message.
                    respPrefeitura = montaMensagemRetorno(respPrefeitura, "");
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + respPrefeitura + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_rpptecnologiaws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

        }


		// ========= EnviarLoteRpsEnvio ===================================================================================
		public nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
		{
			// Maps the lot and each RPS up to QuantidadeRps. Required inputs (IBSCBS,
			// tpRetPisCofins, ComplementoServicos[0], Tomador.Contato) throw when missing, and
			// nothing is caught here.
			nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio dest = new nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_ipm_atendenet_204_rtc.tcLoteRps();
			dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
			dest.LoteRps.Prestador = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoPessoaEmpresa();
			dest.LoteRps.Prestador.CpfCnpj = new nfse_ipm_atendenet_204_rtc.tcCpfCnpj();
			// Any value other than Cnpj becomes Cpf, so the element name written for the document
			// follows this flag.
			dest.LoteRps.Prestador.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cnpj : nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cpf;
			dest.LoteRps.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			dest.LoteRps.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
			dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
			// The array is sized by QuantidadeRps, not by the source list. A source ListaRps
			// shorter than that throws IndexOutOfRangeException, and extra entries beyond it are
			// not sent.
			dest.LoteRps.ListaRps = new nfse_ipm_atendenet_204_rtc.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
			for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
			{
				dest.LoteRps.ListaRps[i] = new nfse_ipm_atendenet_204_rtc.tcDeclaracaoPrestacaoServico();
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_ipm_atendenet_204_rtc.tcInfDeclaracaoPrestacaoServico();
				nfse_ipm_atendenet_204_rtc.tcInfDeclaracaoPrestacaoServico destDeclaracao = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				nfsetipos.tcInfDeclaracaoPrestacaoServico origDeclaracao = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

				// Checked before any field is copied, so a lot with one RPS lacking IBSCBS fails
				// as a whole.
				if(origDeclaracao.IBSCBS == null)
					throw new System.ArgumentException("Dados da Reforma Tributária não informados: IBSCBS");

				destDeclaracao.Rps = new nfse_ipm_atendenet_204_rtc.tcInfRps();
				nfse_ipm_atendenet_204_rtc.tcInfRps destRps = destDeclaracao.Rps;
				nfsetipos.tcInfRps origRps = origDeclaracao.Rps;
				destDeclaracao.Competencia = origDeclaracao.Competencia;
				destDeclaracao.Servico = new nfse_ipm_atendenet_204_rtc.tcDadosServico();
				nfse_ipm_atendenet_204_rtc.tcDadosServico destServico = destDeclaracao.Servico;
				nfsetipos.tcDadosServico origServico = origDeclaracao.Servico;

				// The DPS-level IBS/CBS group goes on the declaration element itself. The
				// service-level group built by MontaIBSCBS is set separately on Servico further
				// down.
				dest.LoteRps.ListaRps[i].IBSCBS = MontaIBSCBS_DPS(origDeclaracao);

				destRps.Id = origRps.Id;
				destRps.IdentificacaoRps = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoRps();
				destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
				destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
				destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
				destRps.DataEmissao = origRps.DataEmissao;
				destRps.Status = origRps.Status;
				// A substituted RPS is never sent, whatever the source holds.
				destRps.RpsSubstituido = null;

				// A configured series overrides the source series for every RPS in the lot and is
				// sent lower-cased. For example, "A1" is written as "a1".
				string serieRPS = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "serieRPS").Trim().ToLower();
				if (!String.IsNullOrEmpty(serieRPS))
				{
					destRps.IdentificacaoRps.Serie = serieRPS;
				}				

				destDeclaracao.RegimeEspecialTributacaoSpecified = origDeclaracao.RegimeEspecialTributacaoSpecified;
				destDeclaracao.RegimeEspecialTributacao = origDeclaracao.RegimeEspecialTributacao;

				destDeclaracao.OptanteSimplesNacional = origDeclaracao.OptanteSimplesNacional;
				destDeclaracao.IncentivoFiscal = origDeclaracao.IncentivoFiscal;
				destServico.Valores = new nfse_ipm_atendenet_204_rtc.tcValoresDeclaracaoServico();
				nfse_ipm_atendenet_204_rtc.tcValoresDeclaracaoServico destValores = destServico.Valores;
				nfsetipos.tcValoresDeclaracaoServico origValores = origServico.Valores;

				destValores.ValorServicos = origValores.ValorServicos;
				destValores.ValorDeducoes = origValores.ValorDeducoes;
				destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;

				if(string.IsNullOrEmpty(origDeclaracao.Servico.tpRetPisCofins))
					throw new System.ArgumentException("Tag <tpRetPisCofins> não informada!");
				
				// PIS and COFINS values are written only when tpRetPisCofins is neither "0" nor
				// "2". Those two values instead produce the PisCofins group below.
				if(origServico.tpRetPisCofins != "0" && origServico.tpRetPisCofins != "2")
				{					
					destValores.ValorPisSpecified = true;
					destValores.ValorPis = origValores.ValorPis;
					destValores.ValorCofinsSpecified = true;
					destValores.ValorCofins = origValores.ValorCofins;
				}

				// These four retentions are always marked Specified, so they are serialized even
				// when they are zero.
				destValores.ValorInssSpecified = true;
				destValores.ValorInss = origValores.ValorInss;
				destValores.ValorIrSpecified = true;
				destValores.ValorIr = origValores.ValorIr;
				destValores.ValorCsllSpecified = true;
				destValores.ValorCsll = origValores.ValorCsll;
				destValores.OutrasRetencoesSpecified = true;
				destValores.OutrasRetencoes = origValores.OutrasRetencoes;

				// Compared case-insensitively but not trimmed, unlike the other switches. With
				// "sim", ValorIss is recalculated by CalculaValorIss instead of being copied.
				string arredondarValorISS = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "ArredondarValorISS");
				if(arredondarValorISS.Equals("sim", StringComparison.OrdinalIgnoreCase))
				{
					destValores.ValorIss = CalculaValorIss(orig ,origValores);
				}
				else
				{
					destValores.ValorIss = origValores.ValorIss;
				}
				
				destValores.ValorIssSpecified = origValores.ValorIssSpecified;
				destValores.Aliquota = origValores.Aliquota;
				destValores.AliquotaSpecified = origValores.AliquotaSpecified;
				destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
				destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
				destValores.DescontoCondicionado = origValores.DescontoCondicionado;
				destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;

				// The group is created when either the declaration or the first
				// ComplementoServicos entry says "0" or "2". CST and rates always come from
				// ComplementoServicos[0] for every RPS, and the base is the full ValorServicos.
				if(origServico.tpRetPisCofins == "0" || origServico.tpRetPisCofins == "2" || orig.ComplementoServicos[0].Servico.tpRetPisCofins == "0" || orig.ComplementoServicos[0].Servico.tpRetPisCofins == "2")
				{
					destServico.Valores.PisCofins = new nfse_ipm_atendenet_204_rtc.tcPisCofins();
					destServico.Valores.PisCofins.Cst = orig.ComplementoServicos[0].Servico.Valores.CSTPisCofins;
					destServico.Valores.PisCofins.BaseCalculo = origServico.Valores.ValorServicos;
					destServico.Valores.PisCofins.AliquotaPis = orig.ComplementoServicos[0].Servico.Valores.AliquotaPis;
					destServico.Valores.PisCofins.AliquotaCofins = orig.ComplementoServicos[0].Servico.Valores.AliquotaCofins;
				}
				
				destServico.IssRetido = origServico.IssRetido;
				destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
				destServico.ItemListaServico = origServico.ItemListaServico;
				destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
				destServico.CodigoCnae = origServico.CodigoCnae;
				destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
				destServico.CodigoNbs = origServico.CodigoNbs;
				destServico.Discriminacao = origServico.Discriminacao;
				destServico.CodigoMunicipio = origServico.CodigoMunicipio;
				destServico.CodigoPais = origServico.CodigoPais;
				destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
				destServico.MunicipioIncidenciaSpecified = false;

				// MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 or 7, and then equals
				// the service's CodigoMunicipio.
				if (origServico.ExigibilidadeISS == 1 || origServico.ExigibilidadeISS == 6 || origServico.ExigibilidadeISS == 7)
				{
					destServico.MunicipioIncidenciaSpecified = true;
					destServico.MunicipioIncidencia = origServico.CodigoMunicipio;
				}

				// MontaIBSCBS takes rates from ComplementoServicos[0] and totals from this
				// declaration.
				destServico.IBSCBS = MontaIBSCBS(orig, origDeclaracao);

				destServico.NumeroProcesso = origServico.NumeroProcesso;
		
				// The declaration's own Prestador is used, which can differ from the lot-level
				// Prestador filled from LoteRps.
				destDeclaracao.Prestador = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoPessoaEmpresa();
				destDeclaracao.Prestador.CpfCnpj = new nfse_ipm_atendenet_204_rtc.tcCpfCnpj();
				destDeclaracao.Prestador.CpfCnpj.ItemElementName = origDeclaracao.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cnpj : nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cpf;
				destDeclaracao.Prestador.CpfCnpj.Item = origDeclaracao.Prestador.CpfCnpj.Item;
				destDeclaracao.Prestador.InscricaoMunicipal = origDeclaracao.Prestador.InscricaoMunicipal;
				destDeclaracao.TomadorServico = new nfse_ipm_atendenet_204_rtc.tcDadosTomador();
				nfsetipos.tcDadosTomador origTomador = origDeclaracao.Tomador;


				// Tomador identification is optional. Without it only the name, address and
				// contact are sent.
				if (origTomador.IdentificacaoTomador != null)
				{
					destDeclaracao.TomadorServico.IdentificacaoTomador = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoPessoaEmpresa();
					if (origTomador.IdentificacaoTomador.CpfCnpj != null)
					{
						destDeclaracao.TomadorServico.IdentificacaoTomador.CpfCnpj = new nfse_ipm_atendenet_204_rtc.tcCpfCnpj();
						destDeclaracao.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName = origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cnpj : nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cpf;
						destDeclaracao.TomadorServico.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
					}
					destDeclaracao.TomadorServico.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
				}
				destDeclaracao.TomadorServico.RazaoSocial = origTomador.RazaoSocial;


                // For ExigibilidadeISS 4, a non-null CodigoPais from ComplementoServicos[i], the
                // entry with the same index as the RPS, replaces the declaration's.
                if(origServico.ExigibilidadeISS == 4)
				{
					if(orig.ComplementoServicos[i].Servico.CodigoPais != null)
						destServico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
				}

				if (origTomador.Endereco != null)
				{
					// A foreign tomador (UF "EX") gets no address element, only the service's
					// municipality and country. Uf must be non-null or ToUpper throws.
					if (origTomador.Endereco.Uf.ToUpper().Equals("EX"))
					{
						destServico.CodigoMunicipio = origServico.CodigoMunicipio;
						
						if(origServico.CodigoPais != null)
							destServico.CodigoPais = origServico.CodigoPais;
					}
					else
					{
						// A national address goes through SelecionaUF, where an unknown state code
						// becomes DF.
						nfse_ipm_atendenet_204_rtc.tcEndereco tcEndereco = new nfse_ipm_atendenet_204_rtc.tcEndereco();
						tcEndereco.Endereco = origTomador.Endereco.Endereco;
						tcEndereco.Numero = origTomador.Endereco.Numero;
						tcEndereco.Complemento = origTomador.Endereco.Complemento;
						tcEndereco.Bairro = origTomador.Endereco.Bairro;
						tcEndereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
						tcEndereco.Uf = SelecionaUF(origTomador.Endereco.Uf);
						tcEndereco.Cep = origTomador.Endereco.Cep;
						tcEndereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
						destDeclaracao.TomadorServico.Item = tcEndereco;
					}
				}
				// Tomador.Contato must exist. The array holds as many slots as there are non-null
				// values among Telefone and Email, with Telefone first when both are present.
				int numItensContato = 0;
				if (origTomador.Contato.Telefone == null && origTomador.Contato.Email == null)
				{
					//não faz nada
				}
				else
					if (origTomador.Contato.Telefone != null && origTomador.Contato.Email != null)
					{
						numItensContato = 2;
					}
					else
					{
						numItensContato = 1;
					}

				if (numItensContato != 0)
				{
					destDeclaracao.TomadorServico.Contato = new nfse_ipm_atendenet_204_rtc.tcContato();
					destDeclaracao.TomadorServico.Contato.Items = new string[numItensContato];
					destDeclaracao.TomadorServico.Contato.ItemsElementName = new nfse_ipm_atendenet_204_rtc.ItemsChoiceType[numItensContato];
					if (!string.IsNullOrEmpty(origTomador.Contato.Telefone))
					{
						destDeclaracao.TomadorServico.Contato.ItemsElementName[0] = nfse_ipm_atendenet_204_rtc.ItemsChoiceType.Telefone;
						destDeclaracao.TomadorServico.Contato.Items[0] = origTomador.Contato.Telefone;
					}
					if (!string.IsNullOrEmpty(origTomador.Contato.Email))
					{
						if (numItensContato == 1)
						{
							destDeclaracao.TomadorServico.Contato.ItemsElementName[0] = nfse_ipm_atendenet_204_rtc.ItemsChoiceType.Email;
							destDeclaracao.TomadorServico.Contato.Items[0] = origTomador.Contato.Email;
						}
						else
						{
							destDeclaracao.TomadorServico.Contato.ItemsElementName[1] = nfse_ipm_atendenet_204_rtc.ItemsChoiceType.Email;
							destDeclaracao.TomadorServico.Contato.Items[1] = origTomador.Contato.Email;
						}
					}
				}

				// No intermediary is ever sent.
				destDeclaracao.Intermediario = null;
			}
			return dest;
		}

		// ========= ConsultarLoteRpsEnvio ================================================================================
		public nfse_ipm_atendenet_204_rtc.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
		{
			// Copies only the prestador identification and the protocol. The CNPJ/CPF choice
			// follows the same Cnpj-or-else-Cpf rule as the other converters.
			nfse_ipm_atendenet_204_rtc.ConsultarLoteRpsEnvio dest = new nfse_ipm_atendenet_204_rtc.ConsultarLoteRpsEnvio();
			dest.Prestador = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoPessoaEmpresa();
			dest.Prestador.CpfCnpj = new nfse_ipm_atendenet_204_rtc.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cnpj : nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
			return dest;
		}
		/// <summary>
		/// Turns a raw ConsultarLoteRps reply, escaped or not, into the integrator's reply without
		/// calling the service. Every failure is caught and becomes a Situacao 1 reply.
		/// </summary>
		public string ConverteConsultarLoteRpsResposta(string resp)
		{
			//correcao para nao dar erro Web Service Inválido
            int pos, fim;
            if (resp.Contains("&lt;") || resp.Contains("&gt;"))
            {
                resp = resp.Replace("&lt;", "<").Replace("&gt;", ">");
                pos = resp.IndexOf("<ConsultarLoteRpsResposta");
                resp = resp.Substring(pos);

                // 27 is the length of "</ConsultarLoteRpsResposta>". A reply without the opening
                // tag makes IndexOf return -1, and Substring then throws inside the try.
                fim = resp.LastIndexOf("</ConsultarLoteRpsResposta>") + 27;
                resp = resp.Substring(0, fim);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + resp);
            }

			XmlDocument doc = new XmlDocument();
			string respFinal = "";

			try
			{
				doc.LoadXml(resp);
				XmlNodeList listaResposta = doc.GetElementsByTagName("ConsultarLoteRpsResposta", "*");

				if (listaResposta == null && listaResposta.Count == 0)
				{
					listaResposta = doc.GetElementsByTagName("MensagemRetorno", "*");
				}


				nfsecomum.Log.WriteLine("Resposta convertida: \n" + resp);
				if (resp == "")
				{
					return "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
				}

				


				XmlNodeList nodeDataEmissao = null;
				XmlNodeList listaMsg = null;
				XmlNodeList nodeNumero = null;
				XmlNodeList nodeSerie = null;
				XmlNodeList nodeCodigoVerificacao = null;
				string numeroRps = "";
				string serieRps = "";


				doc.LoadXml(resp);

				nodeDataEmissao = doc.GetElementsByTagName("DataEmissao", "*");
				nodeNumero = doc.GetElementsByTagName("Numero", "*");
				nodeSerie = doc.GetElementsByTagName("Serie", "*");
				nodeCodigoVerificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");

				resp = "";
				string situacaoProcessamento = "";
				XmlNodeList nodeRps = doc.GetElementsByTagName("IdentificacaoRps", "*");
				if (numeroRps == "")
				{
					numeroRps = "0";
				}

				if (serieRps == "")
				{
					serieRps = ".";
				}

				// The first Numero and CodigoVerificacao describe the NFS-e. A missing DataEmissao
				// yields empty date elements instead of an exception.
				if (nodeNumero != null && nodeNumero.Count > 0)
				{
					string dataEmissao = nodeDataEmissao != null && nodeDataEmissao.Count > 0 ? nodeDataEmissao[0].InnerText : "";

					respFinal = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
						"<Numero>" + nodeNumero[0].InnerText +
						"</Numero>" +
						"<CodigoVerificacao>" + nodeCodigoVerificacao[0].InnerText +
						"</CodigoVerificacao>" +
						"<DataEmissao>" +
						dataEmissao + "</DataEmissao>" +
						"<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
						numeroRps +
						"</Numero><Serie>" +
						serieRps +
						"</Serie><Tipo>1</Tipo>" +
						"</IdentificacaoRps><DataEmissao>" +
						dataEmissao + "</DataEmissao>" +
						"<Status>1</Status>" +
						"</Rps>" +
						"<Competencia>" +
						dataEmissao + "</Competencia>" +
						"</InfDeclaracaoPrestacaoServico>" +
						"</DeclaracaoPrestacaoServico>" +

						"</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
				}

				else
				{
					XmlNodeList listaCodigos;
					XmlNodeList listaMensagens;
					if (nodeNumero == null || nodeNumero.Count == 0)
					{
						// When there is no MensagemRetorno, a fixed "empty reply" message is
						// placed first, and any Codigo elements found elsewhere are still appended
						// after it.
						listaMsg = doc.GetElementsByTagName("MensagemRetorno", "*");
						if (listaMsg.Count == 0)
						{
							resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
						}

						listaCodigos = doc.GetElementsByTagName("Codigo", "*");
						listaMensagens = doc.GetElementsByTagName("Mensagem", "*");
						XmlNodeList listaCorrecaoMsg = doc.GetElementsByTagName("Correcao", "*");
						// Codigo[i] is paired with Mensagem[i] by position, and Correcao is not
						// copied. Situacao becomes 3 once any Codigo is found; with none, the
						// element is written empty.
						for (int i = 0; i < listaCodigos.Count; i++)
						{
							resp = resp +
								"<MensagemRetorno><Codigo>" + listaCodigos[i].InnerText +
								"</Codigo><Mensagem>" + listaMensagens[i].InnerText +
								"</Mensagem></MensagemRetorno>";
							situacaoProcessamento = "3";
							nfsecomum.Log.WriteLine("RESP " + resp);
						}
					}
					else
					{
						resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
						situacaoProcessamento = "2";
					}

					respFinal = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" +
						situacaoProcessamento + "</Situacao><ListaMensagemRetorno>" +
						resp + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
				}

			}
			catch (Exception ex)
			{
				// The log keeps only the message, while the reply carries the full ex.ToString()
				// in Mensagem.
				nfsecomum.Log.WriteLine("ERRO  ConverteConsultarLoteRpsResposta(): " + ex.Message);
				respFinal = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" +
					ex.ToString() + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
			}

			return respFinal;
		}

		// ========= ConsultarNfseRpsEnvio ================================================================================
		public nfse_ipm_atendenet_204_rtc.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
		{
			// Copies the prestador and the RPS number, series and type unchanged.
			// BeltaroConsultarNfseRps uses only the CNPJ, inscription and number from the result.
			nfse_ipm_atendenet_204_rtc.ConsultarNfseRpsEnvio dest = new nfse_ipm_atendenet_204_rtc.ConsultarNfseRpsEnvio();
			dest.Prestador = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoPessoaEmpresa();
			dest.Prestador.CpfCnpj = new nfse_ipm_atendenet_204_rtc.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cnpj : nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
			dest.IdentificacaoRps = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoRps();
			dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
			dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
			dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
			return dest;

		}
		/// <summary>
		/// Dispatches on the exact runtime type of Item. A null Item throws, and any other type
		/// leaves dest.Item null.
		/// </summary>
		public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_ipm_atendenet_204_rtc.ConsultarNfseRpsResposta orig)
		{
			nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
			if (orig.Item.GetType() == typeof(nfse_ipm_atendenet_204_rtc.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_ipm_atendenet_204_rtc.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}
			if (orig.Item.GetType() == typeof(nfse_ipm_atendenet_204_rtc.tcCompNfse))
			{
				nfsetipos.tcCompNfse dest_CompNfse = new nfsetipos.tcCompNfse();
				dest_CompNfse.Nfse = new nfsetipos.tcNfse();
				dest_CompNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
				nfse_ipm_atendenet_204_rtc.tcInfNfse orig_InfNfse = ((nfse_ipm_atendenet_204_rtc.tcCompNfse)orig.Item).Nfse.InfNfse;
				nfsetipos.tcInfNfse dest_InfNfse = dest_CompNfse.Nfse.InfNfse;
				dest.Item = dest_CompNfse;
			}
			return dest;

		}

		// ========= ConsultarNfseFaixaEnvio ==============================================================================
		public nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
		{
			// Copies the prestador, the NFS-e number range and the page, with the same
			// Cnpj-or-else-Cpf mapping.
			nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaEnvio dest = new nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaEnvio();
			dest.Prestador = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoPessoaEmpresa();
			dest.Prestador.CpfCnpj = new nfse_ipm_atendenet_204_rtc.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cnpj : nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
			dest.Faixa = new nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaEnvioFaixa();

			dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
			dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
			dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

			return dest;

		}
		/// <summary>
		/// Dispatches on the exact runtime type of Item. A null Item throws, and the list branch
		/// fixes Nfse.versao at "2.00".
		/// </summary>
		public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaResposta orig)
		{
			nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
			if (orig.Item.GetType() == typeof(nfse_ipm_atendenet_204_rtc.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_ipm_atendenet_204_rtc.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}
			if (orig.Item.GetType() == typeof(nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaRespostaListaNfse))
			{
				dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
				nfsetipos.tcCompNfse[] dest_listaNfse = new nfsetipos.tcCompNfse[1];
				dest_listaNfse[0] = new nfsetipos.tcCompNfse();
				nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaRespostaListaNfse orig_listaNfse = (nfse_ipm_atendenet_204_rtc.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
				dest_listaNfse[0].Nfse = new nfsetipos.tcNfse();
				dest_listaNfse[0].Nfse.versao = "2.00";
				dest_listaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
				nfse_ipm_atendenet_204_rtc.tcNfse orig_tcNfse = orig_listaNfse.CompNfse[0].CompNfse1.Nfse;
				nfsetipos.tcInfNfse dest_InfNfse = dest_listaNfse[0].Nfse.InfNfse;
				((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = dest_listaNfse;
			}
			return dest;

		}


		// ========= CancelarNfseEnvio ====================================================================================
		public nfse_ipm_atendenet_204_rtc.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
		{
			// Builds the cancel request from the integrator's IdentificacaoNfse and cancellation
			// code, normalizing the NFS-e number below.
			nfse_ipm_atendenet_204_rtc.CancelarNfseEnvio dest = new nfse_ipm_atendenet_204_rtc.CancelarNfseEnvio();
			dest.Pedido = new nfse_ipm_atendenet_204_rtc.tcPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento = new nfse_ipm_atendenet_204_rtc.tcInfPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_ipm_atendenet_204_rtc.tcIdentificacaoNfse();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_ipm_atendenet_204_rtc.tcCpfCnpj();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cnpj : nfse_ipm_atendenet_204_rtc.ItemChoiceType.Cpf;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;

			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
			long numero = 0;
			// The setting must be exactly "sim", with no trim and no case folding. Example:
			// "123400000056" goes through FormataNumero to "00000056", and long.Parse gives "56".
			// Without the setting, "000123" becomes "123".
			if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "formataNumero") == "sim")
			numero = long.Parse(FormataNumero(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero));
			else
			numero = long.Parse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero.ToString();

			return dest;

		}

		// ========= Metodos de apoio =====================================================================================
		private void ConverteListaMensagemRetorno(nfse_ipm_atendenet_204_rtc.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
		{
			// A null or empty source list leaves dest.MensagemRetorno null, so the caller gets an
			// empty ListaMensagemRetorno.
			if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
			dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
			for (int i = 0; i < orig.MensagemRetorno.Length; i++)
			{
				dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
				dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
				dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
				dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
			}
		}
		private void ConverteListaMensagemRetornoLote(nfse_ipm_atendenet_204_rtc.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
		{
			// Each source message must carry IdentificacaoRps, or the copy throws
			// NullReferenceException.
			if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
			dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
			for (int i = 0; i < orig.MensagemRetorno.Length; i++)
			{
				dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
				dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
				dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
				dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
				dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
				dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
				dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
			}
		}

		/// <summary>
		/// Posts a SOAP 1.1 envelope and returns the raw response body. Nothing here is caught, so
		/// connection failures, timeouts and HTTP error statuses reach the calling operation as
		/// exceptions.
		/// </summary>
		private string Transmite(string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, string operacao, string usuario, string senha, string xml, string cnpj)
		{
			// ServicePointManager settings are process-wide, so every later request in the process
			// is limited to TLS 1.2, not just this one.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			// Prepara a requisição HTTP
			HttpWebRequest httpRequest = (HttpWebRequest)System.Net.WebRequest.Create(url);
			// The client certificate is attached only for https URLs. Plain http requests go out
			// without it.
			if (url.ToLower().StartsWith("https"))
			{
                httpRequest.ClientCertificates.Add(certificado);
            }
			httpRequest.Method = "POST";
			// The charset in the content type matches the UTF-8 bytes written below.
			httpRequest.ContentType = "text/xml;charset=UTF-8";
			// The user and password go in HTTP Basic auth. Encoding.Default is the machine's ANSI code
			// page, so non-ASCII characters in the credentials encode according to the system locale.
			string userPass = System.Convert.ToBase64String(
				Encoding.Default.GetBytes(usuario + ":" + senha));
			// The header is added by hand, so credentials go out on the first request without
			// waiting for a 401 challenge.
			httpRequest.Headers.Add("Authorization", "Basic " + userPass);
			// Envelopa no padrao SOAP

			string soapEnv = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
				"<soapenv:Header/><soapenv:Body>" +
				xml + "</soapenv:Body>" +
                "</soapenv:Envelope>";

            // Strips only this exact declaration form, as produced by the hand-built query in
            // BeltaroConsultarNfseRps. A declaration that carries an encoding attribute stays
            // inside the Body.
            soapEnv = soapEnv.Replace("<soapenv:Body><?xml version=\"1.0\"?>", "<soapenv:Body>");


			// The attribute order here is xsi, xsd, then the default namespace, the reverse of the
			// xsd-first strings the callers remove. Only declarations written in this exact order
			// and spacing are stripped.
			soapEnv = soapEnv.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"","");

            nfsecomum.Log.WriteLine("URL DO SOAP: " + url);
            nfsecomum.Log.WriteLine("soap: \n" + soapEnv);

			// Timeout is given in seconds and applied only above 100. Example: "180" becomes
			// 180000 ms, while "60", an empty value or non-numeric text leaves the HttpWebRequest
			// default of 100000 ms.
			string timeout = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim();
			int convTimeout = 0;
			int.TryParse(timeout, out convTimeout);

			if (convTimeout > 100)
			{
                var timeoutAnterior = httpRequest.Timeout;
				httpRequest.Timeout = convTimeout * 1000;
				nfsecomum.Log.WriteLine("Timeout alterado de " + timeoutAnterior + " para: " + httpRequest.Timeout);
			}

			// converte o xml para uma forma de ContentLength
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			// ContentLength has to be the byte count, not the character count. In UTF-8 a
			// character such as "ç" takes two bytes.
			Byte[] bytes = encoding.GetBytes(soapEnv);
			httpRequest.ContentLength = bytes.Length;
			Stream requestStream = httpRequest.GetRequestStream();
			// Envia os dados
			requestStream.Write(bytes, 0, bytes.Length);
			requestStream.Close();
			// Lê a resposta
			System.Net.WebResponse webResponse = httpRequest.GetResponse();
			// StreamReader decodes the body as UTF-8, or by any byte-order mark present,
			// regardless of the charset the server declares.
			System.IO.StreamReader strReader = new System.IO.StreamReader(webResponse.GetResponseStream());
			string xmlRetorno = strReader.ReadToEnd();
			strReader.Close();
            return xmlRetorno;
        }

		/// <summary>
		/// Tries en-US parsing, then the current culture, and finally falls back to the current
		/// time. Each fallback is logged, so a bad input never throws from here.
		/// </summary>
		private string FormataData(string data)
		{
			try
			{
				data = Convert.ToDateTime(data, new System.Globalization.CultureInfo("en-US")).ToString("yyyy-MM-ddThh:mm:ss");
			}
			catch
			{
				try
				{
				    nfsecomum.Log.WriteLine("erro FormataData(1)");
				    data = Convert.ToDateTime(data).ToString("yyyy-MM-ddThh:mm:ss");
				}
				catch{
				    nfsecomum.Log.WriteLine("erro FormataData(2)");
				    data = DateTime.Now.ToString("yyyy-MM-ddThh:mm:ss");
				}
			}
			return data;
		}

		/// <summary>
		/// Builds the cancellation confirmation from the request alone. DataHora is the local time
		/// in 24-hour form, CodigoCancelamento is always 2, and the CNPJ/CPF is always written in a
		/// Cnpj element.
		/// </summary>
		private string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
		{
			// Normalized twice. Example: "123400000056" is longer than 11 characters, so
			// retornaNumeroNfse drops the first four and parses "00000056" to "56".
			// VerificaNumeroNfseParam then either keeps "56" or normalizes it again to the same
			// value.
			string numeroNfsePedido = retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

			string cnpjPrestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			string date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			string numeroNfse = "";

			numeroNfse = VerificaNumeroNfseParam(cnpjPrestador, numeroNfsePedido);

			string retorno = 
				"<RetCancelamento><NfseCancelamento versao=\"2.04\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" +
			numeroNfse + "</Numero><CpfCnpj><Cnpj>" +
				cnpjPrestador +
				"</Cnpj></CpfCnpj><InscricaoMunicipal>" +
				envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
				"</InscricaoMunicipal><CodigoMunicipio>" +

				envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() +
				"</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" +
				date +
				"</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
			return retorno;
		}

		/// <summary>
		/// Reads messages positionally from Resultado elements, falling back to MensagemRetorno.
		/// Missing children become empty strings, and an empty list yields the code 99 "not found"
		/// message.
		/// </summary>
		private string montaMensagemRetorno(string resposta, string cnpj)
		{
			XmlDocument docXML = new XmlDocument();
			docXML.LoadXml(resposta);
			XmlNodeList mensagemRetorno = docXML.GetElementsByTagName("Resultado", "*");
			if (mensagemRetorno == null || mensagemRetorno.Count == 0)
				mensagemRetorno = docXML.GetElementsByTagName("MensagemRetorno", "*");
			string strMsgRetorno = "";
			foreach (XmlNode no in mensagemRetorno)
			{
				var cod = no.ChildNodes.Item(0) != null ? no.ChildNodes.Item(0).InnerText : "";
				var msg = no.ChildNodes.Item(1) != null ? no.ChildNodes.Item(1).InnerText : "";
				var crr = no.ChildNodes.Item(2) != null ? no.ChildNodes.Item(2).InnerText : "";
				// An empty Correcao gets a generic instruction. An empty Mensagem then copies
				// Correcao, so both elements always carry text.
				if (crr.Equals(""))
					crr = "Verificar mensagem de erro e realizar a correção";
				if (msg.Equals(""))
					msg = crr;

				if ( cod.Equals("L158") || cod.Equals("E179"))
				{
					strMsgRetorno += "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + msg +
					 "</Mensagem><Correcao>" + crr + "</Correcao></MensagemRetorno>";
				}
				else
				{
					strMsgRetorno += "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + msg +
					 "</Mensagem><Correcao>" + crr + "</Correcao></MensagemRetorno>";
				}

			}
			if (strMsgRetorno.Equals(""))
			{
				strMsgRetorno = "<MensagemRetorno><Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem><Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";
			}
			return strMsgRetorno;
		}

		/// <summary>
		/// Maps a service-list code to the enum. A four-character code without a dot gains one, so
		/// "0107" becomes "01.07". Other shapes, such as "107", and codes not in the switch fall to
		/// Item0101, and a null item throws.
		/// </summary>
		public nfse_ipm_atendenet_204_rtc.tsItemListaServico RetornaItemListaServico(string item)
		{

			if (!item.Contains(".") && item.Length == 4)
			{
				item = item.Substring(0, 2) + "." + item.Substring(item.Length - 2, 2);
			}
			
			switch (item)
			{
				case "01.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0101;
				case "01.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0102;
				case "01.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0103;
				case "01.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0104;
				case "01.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0105;
				case "01.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0106;
				case "01.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0107;
				case "01.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0108;
				case "02.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0201;
				case "03.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0302;
				case "03.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0303;
				case "03.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0304;
				case "03.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0305;
				case "04.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0401;
				case "04.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0402;
				case "04.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0403;
				case "04.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0404;
				case "04.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0405;
				case "04.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0406;
				case "04.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0407;
				case "04.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0408;
				case "04.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0409;
				case "04.10":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0410;
				case "04.11":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0411;
				case "04.12":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0412;
				case "04.13":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0413;
				case "04.14":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0414;
				case "04.15":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0415;
				case "04.16":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0416;
				case "04.17":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0417;
				case "04.18":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0418;
				case "04.19":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0419;
				case "04.20":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0420;
				case "04.21":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0421;
				case "04.22":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0422;
				case "04.23":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0423;
				case "05.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0501;
				case "05.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0502;
				case "05.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0503;
				case "05.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0504;
				case "05.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0505;
				case "05.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0506;
				case "05.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0507;
				case "05.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0508;
				case "05.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0509;
				case "06.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0601;
				case "06.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0602;
				case "06.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0603;
				case "06.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0604;
				case "06.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0605;
				case "07.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0701;
				case "07.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0702;
				case "07.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0703;
				case "07.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0704;
				case "07.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0705;
				case "07.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0706;
				case "07.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0707;
				case "07.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0708;
				case "07.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0709;
				case "07.10":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0710;
				case "07.11":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0711;
				case "07.12":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0712;
				case "07.13":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0713;
				case "07.16":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0716;
				case "07.17":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0717;
				case "07.18":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0718;
				case "07.19":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0719;
				case "07.20":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0720;
				case "07.21":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0721;
				case "07.22":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0722;
				case "08.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0801;
				case "08.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0802;
				case "09.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0901;
				case "09.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0902;
				case "09.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0903;
				case "10.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1001;
				case "10.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1002;
				case "10.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1003;
				case "10.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1004;
				case "10.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1005;
				case "10.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1006;
				case "10.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1007;
				case "10.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1008;
				case "10.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1009;
				case "10.10":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1010;
				case "11.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1101;
				case "11.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1102;
				case "11.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1103;
				case "11.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1104;
				case "12.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1201;
				case "12.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1202;
				case "12.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1203;
				case "12.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1204;
				case "12.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1205;
				case "12.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1206;
				case "12.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1207;
				case "12.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1208;
				case "12.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1209;
				case "12.10":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1210;
				case "12.11":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1211;
				case "12.12":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1212;
				case "12.13":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1213;
				case "12.14":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1214;
				case "12.15":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1215;
				case "12.16":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1216;
				case "12.17":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1217;
				case "13.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1302;
				case "13.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1303;
				case "13.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1304;
				case "13.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1305;
				case "14.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1401;
				case "14.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1402;
				case "14.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1403;
				case "14.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1404;
				case "14.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1405;
				case "14.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1406;
				case "14.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1407;
				case "14.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1408;
				case "14.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1409;
				case "14.10":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1410;
				case "14.11":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1411;
				case "14.12":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1412;
				case "14.13":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1413;
				case "15.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1501;
				case "15.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1502;
				case "15.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1503;
				case "15.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1504;
				case "15.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1505;
				case "15.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1506;
				case "15.07":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1507;
				case "15.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1508;
				case "15.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1509;
				case "15.10":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1510;
				case "15.11":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1511;
				case "15.12":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1512;
				case "15.13":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1513;
				case "15.14":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1514;
				case "15.15":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1515;
				case "15.16":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1516;
				case "15.17":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1517;
				case "15.18":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1518;
				case "16.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1601;
				case "17.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1701;
				case "17.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1702;
				case "17.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1703;
				case "17.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1704;
				case "17.05":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1705;
				case "17.06":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1706;
				case "17.08":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1708;
				case "17.09":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1709;
				case "17.10":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1710;
				case "17.11":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1711;
				case "17.12":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1712;
				case "17.13":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1713;
				case "17.14":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1714;
				case "17.15":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1715;
				case "17.16":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1716;
				case "17.17":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1717;
				case "17.18":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1718;
				case "17.19":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1719;
				case "17.20":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1720;
				case "17.21":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1721;
				case "17.22":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1722;
				case "17.23":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1723;
				case "17.24":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1724;
				case "18.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1801;
				case "19.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item1901;
				case "20.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2001;
				case "20.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2002;
				case "20.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2003;
				case "21.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2101;
				case "22.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2201;
				case "23.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2301;
				case "24.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2401;
				case "25.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2501;
				case "25.02":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2502;
				case "25.03":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2503;
				case "25.04":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2504;
				case "26.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2601;
				case "27.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2701;
				case "28.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2801;
				case "29.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item2901;
				case "30.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3001;
				case "31.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3101;
				case "32.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3201;
				case "33.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3301;
				case "34.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3401;
				case "35.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3501;
				case "36.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3601;
				case "37.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3701;
				case "38.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3801;
				case "39.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item3901;
				case "40.01":
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item4001;
				default:
					return nfse_ipm_atendenet_204_rtc.tsItemListaServico.Item0101;

			}
		}

		/// <summary>
		/// Compares case-insensitively after ToUpper. Any unknown code maps to DF, and a null
		/// estado throws NullReferenceException.
		/// </summary>
		public nfse_ipm_atendenet_204_rtc.tsUf SelecionaUF(string estado)
		{
			if (estado.ToUpper().Equals("AC")) return nfse_ipm_atendenet_204_rtc.tsUf.AC;
			if (estado.ToUpper().Equals("AL")) return nfse_ipm_atendenet_204_rtc.tsUf.AL;
			if (estado.ToUpper().Equals("AM")) return nfse_ipm_atendenet_204_rtc.tsUf.AM;
			if (estado.ToUpper().Equals("AP")) return nfse_ipm_atendenet_204_rtc.tsUf.AP;
			if (estado.ToUpper().Equals("BA")) return nfse_ipm_atendenet_204_rtc.tsUf.BA;
			if (estado.ToUpper().Equals("CE")) return nfse_ipm_atendenet_204_rtc.tsUf.CE;
			if (estado.ToUpper().Equals("DF")) return nfse_ipm_atendenet_204_rtc.tsUf.DF;
			if (estado.ToUpper().Equals("ES")) return nfse_ipm_atendenet_204_rtc.tsUf.ES;
			if (estado.ToUpper().Equals("GO")) return nfse_ipm_atendenet_204_rtc.tsUf.GO;
			if (estado.ToUpper().Equals("MA")) return nfse_ipm_atendenet_204_rtc.tsUf.MA;
			if (estado.ToUpper().Equals("MG")) return nfse_ipm_atendenet_204_rtc.tsUf.MG;
			if (estado.ToUpper().Equals("MS")) return nfse_ipm_atendenet_204_rtc.tsUf.MS;
			if (estado.ToUpper().Equals("MT")) return nfse_ipm_atendenet_204_rtc.tsUf.MT;
			if (estado.ToUpper().Equals("PA")) return nfse_ipm_atendenet_204_rtc.tsUf.PA;
			if (estado.ToUpper().Equals("PB")) return nfse_ipm_atendenet_204_rtc.tsUf.PB;
			if (estado.ToUpper().Equals("PE")) return nfse_ipm_atendenet_204_rtc.tsUf.PE;
			if (estado.ToUpper().Equals("PI")) return nfse_ipm_atendenet_204_rtc.tsUf.PI;
			if (estado.ToUpper().Equals("PR")) return nfse_ipm_atendenet_204_rtc.tsUf.PR;
			if (estado.ToUpper().Equals("RJ")) return nfse_ipm_atendenet_204_rtc.tsUf.RJ;
			if (estado.ToUpper().Equals("RN")) return nfse_ipm_atendenet_204_rtc.tsUf.RN;
			if (estado.ToUpper().Equals("RO")) return nfse_ipm_atendenet_204_rtc.tsUf.RO;
			if (estado.ToUpper().Equals("RR")) return nfse_ipm_atendenet_204_rtc.tsUf.RR;
			if (estado.ToUpper().Equals("RS")) return nfse_ipm_atendenet_204_rtc.tsUf.RS;
			if (estado.ToUpper().Equals("SC")) return nfse_ipm_atendenet_204_rtc.tsUf.SC;
			if (estado.ToUpper().Equals("SE")) return nfse_ipm_atendenet_204_rtc.tsUf.SE;
			if (estado.ToUpper().Equals("SP")) return nfse_ipm_atendenet_204_rtc.tsUf.SP;
			if (estado.ToUpper().Equals("TO")) return nfse_ipm_atendenet_204_rtc.tsUf.TO;

			return nfse_ipm_atendenet_204_rtc.tsUf.DF;
		}

		/// <summary>
		/// The full prefecture number is returned only when the CNPJ's numeroNotaPrefeitura flag is
		/// "s"; otherwise retornaNumeroNfse normalizes it. The flag is read from disk on every
		/// call.
		/// </summary>
		public static string VerificaNumeroNfseParam(string psCnpj, string psNumeroNfse)
        {
            if (CarregaParamNumeroNotaPrefeitura(psCnpj))
            {
                return psNumeroNfse;
            }
            else
            {
                return retornaNumeroNfse(psNumeroNfse);
            }
        }

		/// <summary>
		/// Loads integrador_nfse.xml from the current directory on every call, and a missing file
		/// throws. FirstChild.NextSibling assumes a node, normally the XML declaration, precedes
		/// the root. Each root child must hold the CNPJ as its first child.
		/// </summary>
		public static bool CarregaParamNumeroNotaPrefeitura(string cnpj) {
            XmlDocument objXMLconfig = new XmlDocument();
            objXMLconfig.Load("integrador_nfse.xml");
            XmlNode objNoConfig = objXMLconfig.FirstChild.NextSibling;
            string enviaNumNota = "";
            foreach (XmlNode noFilho in objNoConfig)
            {
                XmlNode objNoAux;
                objNoAux = noFilho.FirstChild;

                if (objNoAux.InnerText.Equals(cnpj))
                {
                    objNoAux = objNoAux.NextSibling;
                    // All later siblings are scanned, so when several match, the last
                    // numeroNotaPrefeitura of the last matching entry wins.
                    while (objNoAux != null)
                    {
                        if (objNoAux.LocalName.Equals("numeroNotaPrefeitura"))
                            enviaNumNota = objNoAux.InnerText;
                        objNoAux = objNoAux.NextSibling;
                    }
                }
            }
            
			// Only exactly "s" enables the flag. "S", "sim" or a missing entry all give false.
			return enviaNumNota.Equals("s") ? true : false;
        }
		
		/// <summary>
		/// Numbers longer than 11 characters after trimming lose their first four characters, and
		/// the rest is parsed to drop leading zeros. Examples: "123400000056" gives "56" and
		/// "00000056" gives "56". An unparsable value such as "12A" comes back unchanged, and null
		/// comes back as null through the catch.
		/// </summary>
		public static string retornaNumeroNfse(string numeroNfse)
        {
            try
            { 
                if (numeroNfse.Trim().Length > 11 ) 
                {
                    numeroNfse = (long.Parse(numeroNfse.Substring(4))).ToString();
                }
                else
                {
                    if (numeroNfse != null && numeroNfse != "")
                    {
                      numeroNfse = (long.Parse(numeroNfse)).ToString();
                    }
                }
                return numeroNfse;
            }
            catch
            {
                return numeroNfse;
            }
        }
		
		/// <summary>
		/// Drops the first four characters of numbers longer than nine. Example: "1234567890"
		/// becomes "567890", while "123456789" is kept whole.
		/// </summary>
		private string FormataNumero(string psnumero)
		{
			if (psnumero.Length > 9)
			{
				return psnumero.Substring(4);
			}
			else
			{
				return psnumero;
			}
		}
		
		/// <summary>
		/// Prefixes only the first element named Numero in document order, so in a lot with several
		/// RPS only the first gets the prefix. The prefix gets (5 - length) zeros appended, one
		/// more than the loop bound suggests. Example: prefix P and Numero "15" give P + "000" +
		/// "15". Numbers of five or more digits get no zeros. Every Rps Id attribute gets the same
		/// prefix, zeros included. On any failure, the error is logged and the XML is returned
		/// unchanged.
		/// </summary>
		private string formataNumeroRpsEnvio(string xml, string anoRps)
		{
			try
			{
				XmlDocument docXML = new XmlDocument();
				docXML.LoadXml(xml);
				XmlNodeList nodeidRps = docXML.GetElementsByTagName("Numero", "*");
				int tam = nodeidRps[0].InnerText.Length;

				for (int i = 0; i <= (4 - tam); i++)
					anoRps += "0";

				nodeidRps[0].InnerText = anoRps + nodeidRps[0].InnerText;
				// The replacement works on raw text. It applies wherever "Rps Id=\"" appears,
				// which is any element whose name ends in Rps and whose first attribute is Id.
				xml = docXML.OuterXml.Replace("Rps Id=\"", "Rps Id=\"" + anoRps);

				return xml;
			}
			catch (Exception ex)
			{
				nfsecomum.Log.WriteLine(ex.Message);
				return xml;
			}
		}
		
		/// <summary>
		/// Reverses a four-character prefix on the first IdentificacaoRps number. A '0' in the
		/// fifth position is removed as well. Example: "XXXX00015" gives "0015" and "XXXX12345"
		/// gives "12345". Numbers shorter than five characters throw IndexOutOfRangeException.
		/// </summary>
		private string formataNumeroRpsResposta(string resp)
		{
			XmlDocument docXML = new XmlDocument();
			docXML.LoadXml(resp);
			XmlNodeList nodeidRps = docXML.GetElementsByTagName("IdentificacaoRps", "*");
			var numeroRps = nodeidRps[0].ChildNodes[0].InnerText;
			char caractereAposPrefixo = numeroRps[4];

			if (caractereAposPrefixo == '0')
			{
				numeroRps = nodeidRps[0].ChildNodes[0].InnerText.Remove(0, 5);
				nodeidRps[0].ChildNodes[0].InnerText = numeroRps;
			}
			else
			{
				numeroRps = nodeidRps[0].ChildNodes[0].InnerText.Remove(0, 4);
				nodeidRps[0].ChildNodes[0].InnerText = numeroRps;
			}

			Console.WriteLine("Rps formatado para resposta: " + nodeidRps[0].ChildNodes[0].InnerText);

			return docXML.OuterXml;
		}


		/// <summary>
		/// Splits the net service value over the ComplementoServicos entries, applies the rate and
		/// sums it back. Example: 1000 with no deductions, rate 2.5 and three entries gives
		/// 333.333... times 0.025 times 3, about 24.99999999, which rounds to 25.00. An empty
		/// ComplementoServicos list throws DivideByZeroException.
		/// </summary>
		public decimal CalculaValorIss(nfsetipos.BeltaroEnviarLoteRpsEnvio orig, nfsetipos.tcValoresDeclaracaoServico valoresOrig)
		{

			int qtdServ = orig.ComplementoServicos.Length;

			decimal deducoes = valoresOrig.DescontoCondicionado + 
							   valoresOrig.DescontoIncondicionado +
							   valoresOrig.ValorDeducoes;

			decimal valorServico = (valoresOrig.ValorServicos - deducoes);

			decimal valUnitario = valorServico / qtdServ;

			// Aliquota is a percentage, so 2.5 becomes the factor 0.025.
			decimal iss = valUnitario * (valoresOrig.Aliquota /100);

			decimal valorCalculado = iss * qtdServ;

			// Math.Round on a decimal rounds half to even by default, so 0.125 becomes 0.12, not
			// 0.13.
			decimal valorArredondado = Math.Round(valorCalculado, 2);

			return valorArredondado;
		}
		
		/// <summary>
		/// Used where a missing or unreadable setting must not stop the operation. Any exception,
		/// including a null value reaching Trim, yields an empty string.
		/// </summary>
		private string GetComplemento(string cpfCnpj, string chave)
		{
			try
			{
				return Funcoes.FunGenericas.BuscaComplementosConfigurador(cpfCnpj, chave).Trim();
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Builds the DPS-level IBS/CBS group. finNFSe is always Item0 and tpEnteGov is always
		/// marked Specified. Optional gTribRegular and gDif are copied only when present.
		/// </summary>
		private nfse_ipm_atendenet_204_rtc.tcIBSCBS_DPS MontaIBSCBS_DPS(nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoOrig)
		{
			nfse_ipm_atendenet_204_rtc.tcIBSCBS_DPS dest = new nfse_ipm_atendenet_204_rtc.tcIBSCBS_DPS();

			dest.finNFSe = nfse_ipm_atendenet_204_rtc.tsFinNFSe.Item0;
            // indFinal "0" maps to 1 and any other numeric value to 2. Non-numeric text throws
            // FormatException, and values outside -128..127 throw OverflowException.
            dest.indFinal = sbyte.Parse(declaracaoOrig.IBSCBS.indFinal) == 0 ? (sbyte)1 : (sbyte)2;
			dest.cIndOp = declaracaoOrig.IBSCBS.cIndOp;

			dest.tpEnteGov = nfse_ipm_atendenet_204_rtc.tsTpEnteGov.Item1;
			dest.tpEnteGovSpecified = true;
			// tpEnteGov "1", "2" and "3" map directly. Any other value, including null, gives
			// Item4.
			switch(declaracaoOrig.IBSCBS.tpEnteGov)
			{
				case "1":
					dest.tpEnteGov = nfse_ipm_atendenet_204_rtc.tsTpEnteGov.Item1;
					break;
				case "2":
					dest.tpEnteGov = nfse_ipm_atendenet_204_rtc.tsTpEnteGov.Item2;
					break;
				case "3":
					dest.tpEnteGov = nfse_ipm_atendenet_204_rtc.tsTpEnteGov.Item3;
					break;
				default:
					dest.tpEnteGov = nfse_ipm_atendenet_204_rtc.tsTpEnteGov.Item4;
					break;
			}
			
			

			dest.valores = new nfse_ipm_atendenet_204_rtc.tcValores_DPS();
			dest.valores.trib = new nfse_ipm_atendenet_204_rtc.tcTrib();
			dest.valores.trib.gIBSCBS = new nfse_ipm_atendenet_204_rtc.tcgIBSCBS();
			nfsetipos.tcTrib tribOrig = declaracaoOrig.IBSCBS.valores.trib;
			dest.valores.trib.gIBSCBS.CST = tribOrig.gIBSCBS.CST;
			dest.valores.trib.gIBSCBS.cClassTrib = tribOrig.gIBSCBS.cClassTrib;
			// cCredPres is padded to two digits, so "1" is sent as "01". A null value leaves the
			// element unset.
			if(tribOrig.gIBSCBS.cCredPres != null)
				dest.valores.trib.gIBSCBS.cCredPres = tribOrig.gIBSCBS.cCredPres.PadLeft(2, '0');
			
			dest.valores.trib.gIBSCBS.gTribRegular = tribOrig.gIBSCBS.gTribRegular != null ? new nfse_ipm_atendenet_204_rtc.tcTribRegular() 
			{
				CSTReg = tribOrig.gIBSCBS.gTribRegular.CSTReg,
				cClassTribReg = tribOrig.gIBSCBS.gTribRegular.cClassTribReg
			} : null;

			dest.valores.trib.gIBSCBS.gDif = tribOrig.gIBSCBS.gDif != null ? new nfse_ipm_atendenet_204_rtc.tcDiferimento
			{
				pDifUF = tribOrig.gIBSCBS.gDif.pDifUF,
				pDifMun =  tribOrig.gIBSCBS.gDif.pDifMun,
				pDifCBS =  tribOrig.gIBSCBS.gDif.pDifCBS
			} : null;

			return dest;
		}
		
		/// <summary>
		/// Builds the service-level IBS/CBS group. Rates come from ComplementoServicos[0] and
		/// totals from the declaration. gCompraGov, total.IBSCBSTot and its gIBS, gIBSUF and
		/// gIBSMun groups must be non-null, or a NullReferenceException or
		/// InvalidOperationException is thrown.
		/// </summary>
		private nfse_ipm_atendenet_204_rtc.tcIBSCBS MontaIBSCBS(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoOrig)
		{			
			nfse_ipm_atendenet_204_rtc.tcIBSCBS dest = new nfse_ipm_atendenet_204_rtc.tcIBSCBS();
		
			if(declaracaoOrig.IBSCBS.valores.trib.gCompraGov.pRedutor != null)
				dest.pRedutor = (decimal)declaracaoOrig.IBSCBS.valores.trib.gCompraGov.pRedutor;

			dest.valores = new nfse_ipm_atendenet_204_rtc.tcValores();
			nfsetipos.tcIBSCBS origIBSCBS = declaracaoOrig.IBSCBS;

			if(origIBSCBS.valores.trib.total.IBSCBSTot.vBCIBSCBS != null)
				dest.valores.vBC = (decimal)origIBSCBS.valores.trib.total.IBSCBSTot.vBCIBSCBS;

			if(envio.ComplementoServicos[0].Servico.IBSCBS.gIBSCBS != null)
			{
				nfsetipos.tcGIBSCBSServico gIBSCBS = envio.ComplementoServicos[0].Servico.IBSCBS.gIBSCBS;
				decimal? aliqEfet = 0;
				if (gIBSCBS.gIBSUF !=null)
				{
					dest.valores.uf = new nfse_ipm_atendenet_204_rtc.tcValoresUf();
					nfsetipos.tcGIBSUFServico origUF = gIBSCBS.gIBSUF;
					// The effective rate is the reduced rate when gRed.pAliqEfet is present,
					// otherwise the base rate. Example: pIBSUF 0.1 with reduction 0.05 gives
					// pAliqEfetUF 0.05 and pRedAliqUF 0.05. Without gRed it gives pAliqEfetUF 0.1
					// and no pRedAliqUF. A null base rate without gRed makes the cast throw.
					aliqEfet = origUF.pIBSUF;
					if (origUF.gRed != null && origUF.gRed.pAliqEfet != null)
					{
						aliqEfet = origUF.gRed.pAliqEfet;
						dest.valores.uf.pRedAliqUF = (decimal)aliqEfet;
					}
					dest.valores.uf.pAliqEfetUF = (decimal)aliqEfet;
					if (origUF.pIBSUF != null)
						dest.valores.uf.pIBSUF = (decimal)origUF.pIBSUF;
				}

				if (gIBSCBS.gIBSMun != null )
				{
					dest.valores.mun = new nfse_ipm_atendenet_204_rtc.tcValoresMun();
					nfsetipos.tcGIBSMunServico origMun = gIBSCBS.gIBSMun;
					// Same rule as the UF block: the reduced rate replaces the base rate and is
					// also written to pRedAliqMun.
					aliqEfet = origMun.pIBSMun;
					if (origMun.gRed != null && origMun.gRed.pAliqEfet != null)
					{
						aliqEfet = origMun.gRed.pAliqEfet;
						dest.valores.mun.pRedAliqMun = (decimal)aliqEfet;
					}
					dest.valores.mun.pAliqEfetMun = (decimal)aliqEfet;
					if(origMun.pIBSMun != null)
						dest.valores.mun.pIBSMun = (decimal)origMun.pIBSMun;
				}

				if (gIBSCBS.gCBS != null)
				{
					dest.valores.fed = new nfse_ipm_atendenet_204_rtc.tcValoresFed();
					nfsetipos.tcGCBSServico origFed = gIBSCBS.gCBS;
					// Same rule for CBS. The reduced rate is read back through gIBSCBS.gCBS, the
					// same object as origFed.
					aliqEfet = origFed.pCBS;
					if (origFed.gRed != null && origFed.gRed.pAliqEfet != null)
					{
						aliqEfet = gIBSCBS.gCBS.gRed.pAliqEfet;
						dest.valores.fed.pRedAliqCBS = (decimal)aliqEfet;
					}
					dest.valores.fed.pAliqEfetCBS = (decimal)aliqEfet;
					if(origFed.pCBS != null)
						dest.valores.fed.pCBS = (decimal)origFed.pCBS;
				}
			}

			dest.totCIBS = new nfse_ipm_atendenet_204_rtc.tcTotalizadores();
			nfsetipos.tcIBSCBSTot tot = declaracaoOrig.IBSCBS.valores.trib.total.IBSCBSTot;
			// vTotNF takes the IBS/CBS base of calculation. A null vBCIBSCBS makes the cast throw
			// InvalidOperationException.
			dest.totCIBS.vTotNF = (decimal)tot.vBCIBSCBS;
			dest.totCIBS.gIBS = new nfse_ipm_atendenet_204_rtc.tcTotIBS();
			dest.totCIBS.gIBS.vIBSTot = (decimal)tot.gIBS.vIBS;
			dest.totCIBS.gIBS.gIBSUFTot = new nfse_ipm_atendenet_204_rtc.tcgIBSUFTot();
			dest.totCIBS.gIBS.gIBSUFTot.vDifUF = (decimal)tot.gIBS.gIBSUF.vDif;
			dest.totCIBS.gIBS.gIBSUFTot.vIBSUF = (decimal)tot.gIBS.gIBSUF.vIBSUF;
			dest.totCIBS.gIBS.gIBSMunTot = new nfse_ipm_atendenet_204_rtc.tcgIBSMunTot();
			dest.totCIBS.gIBS.gIBSMunTot.vDifMun = (decimal)tot.gIBS.gIBSMun.vDif;
			dest.totCIBS.gIBS.gIBSMunTot.vIBSMun = (decimal)tot.gIBS.gIBSMun.vIBSMun;
			// The CBS total is optional and is written only when both the group and its value are
			// present, unlike the IBS totals above.
			if(tot.gCBS != null && tot.gCBS.vCBS != null)
			{
				dest.totCIBS.gCBS = new nfse_ipm_atendenet_204_rtc.tcTotCBS();
				dest.totCIBS.gCBS.vCBS = (decimal)tot.gCBS.vCBS;
			}
			
			return dest;
		}
	}
}
