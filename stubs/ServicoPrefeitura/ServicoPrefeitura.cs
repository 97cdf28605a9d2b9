// Stand-in for the city's NFS-e web service, which can't be had here: a small SOAP service over
// plain HTTP on 127.0.0.1 that receives lots (asynchronous and synchronous), answers lot queries
// and cancels NFS-e, keeping its state in memory. Like the city, it answers with its reply
// escaped as XML text inside the SOAP Body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ServicoPrefeitura
{
	public class Servico : IDisposable
	{
		private class Nfse
		{
			public string Prestador, Numero, CodigoVerificacao, DataEmissao, RpsNumero, RpsSerie, RpsTipo, Optante;
			public bool Cancelada;
		}

		private class Lote
		{
			public string Prestador;
			public List<Nfse> Notas = new List<Nfse>();
		}

		private readonly HttpListener ouvinte = new HttpListener();
		private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
		private readonly Dictionary<string, int> ultimaNfse = new Dictionary<string, int>();
		private readonly HashSet<string> rpsUsados = new HashSet<string>();
		private int ultimoProtocolo;

		public static void Main(string[] args)
		{
			int porta;
			if (args.Length != 1 || !int.TryParse(args[0], out porta))
			{
				Console.WriteLine("uso: ServicoPrefeitura <porta>");
				return;
			}
			new Servico(porta);
			Console.WriteLine("Servico NFS-e em http://127.0.0.1:" + porta + "/ (Ctrl+C encerra)");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>Starts listening on 127.0.0.1 at the port, answering one request at a time.</summary>
		public Servico(int porta)
		{
			ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
			ouvinte.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
						Atende(ouvinte.GetContext());
				}
				catch (Exception) when (!ouvinte.IsListening)
				{
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			ouvinte.Close();
		}

		private void Atende(HttpListenerContext contexto)
		{
			string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
			XElement pedido = XElement.Parse(corpo).Elements().First(e => e.Name.LocalName == "Body").Elements().First();
			XElement resposta;
			switch (pedido.Name.LocalName)
			{
				case "EnviarLoteRpsEnvio": resposta = RecebeLote(pedido, "EnviarLoteRpsResposta", false); break;
				case "EnviarLoteRpsSincronoEnvio": resposta = RecebeLote(pedido, "EnviarLoteRpsSincronoResposta", true); break;
				case "ConsultarLoteRpsEnvio": resposta = ConsultaLote(pedido); break;
				case "CancelarNfseEnvio": resposta = Cancela(pedido); break;
				default:
					contexto.Response.StatusCode = 400;
					contexto.Response.Close();
					return;
			}
			string texto = resposta.ToString(SaveOptions.DisableFormatting).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
			byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" +
				pedido.Name.LocalName + "Response><return>" + texto + "</return></" + pedido.Name.LocalName + "Response></soap:Body></soap:Envelope>");
			contexto.Response.ContentType = "text/xml;charset=UTF-8";
			contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
			contexto.Response.Close();
		}

		private static string Documento(XElement cpfCnpj)
		{
			return (string)cpfCnpj.Element("Cnpj") ?? (string)cpfCnpj.Element("Cpf");
		}

		private static XElement Mensagens(string raiz, IEnumerable<string[]> mensagens)
		{
			return new XElement(raiz, new XElement("ListaMensagemRetorno", mensagens.Select(m =>
				new XElement("MensagemRetorno", new XElement("Codigo", m[0]), new XElement("Mensagem", m[1]), new XElement("Correcao", m[2])))));
		}

		private static XElement CompNfse(Nfse nota)
		{
			return new XElement("CompNfse", new XElement("Nfse", new XElement("InfNfse",
				new XElement("Numero", nota.Numero),
				new XElement("CodigoVerificacao", nota.CodigoVerificacao),
				new XElement("DataEmissao", nota.DataEmissao),
				new XElement("DeclaracaoPrestacaoServico", new XElement("InfDeclaracaoPrestacaoServico",
					new XElement("Rps", new XElement("IdentificacaoRps",
						new XElement("Numero", nota.RpsNumero), new XElement("Serie", nota.RpsSerie), new XElement("Tipo", nota.RpsTipo))),
					new XElement("OptanteSimplesNacional", nota.Optante))))));
		}

		/// <summary>
		/// Checks every RPS of the lot and, when none is refused, issues one NFS-e per RPS and
		/// keeps the lot under a new protocol.
		/// </summary>
		private XElement RecebeLote(XElement pedido, string raiz, bool sincrono)
		{
			XElement loteRps = pedido.Element("LoteRps");
			string prestador = Documento(loteRps.Element("Prestador").Element("CpfCnpj"));
			var declaracoes = loteRps.Element("ListaRps").Elements("Rps").Select(r => r.Element("InfDeclaracaoPrestacaoServico")).ToList();
			var erros = new List<string[]>();
			var usadosNoLote = new HashSet<string>();
			foreach (XElement declaracao in declaracoes)
			{
				string rps = (string)declaracao.Element("Rps").Element("IdentificacaoRps").Element("Numero");
				if (rpsUsados.Contains(prestador + "|" + rps) || !usadosNoLote.Add(rps))
					erros.Add(new[] { "E10", "RPS " + rps + " já informado.", "Informe um RPS ainda não utilizado." });
				if (string.IsNullOrWhiteSpace((string)declaracao.Element("Servico").Element("Discriminacao")))
					erros.Add(new[] { "E41", "Discriminação do RPS " + rps + " não informada.", "Informe a discriminação do serviço." });
			}
			if (erros.Count > 0)
				return Mensagens(raiz, erros);

			Lote lote = new Lote { Prestador = prestador };
			foreach (XElement declaracao in declaracoes)
			{
				XElement identificacao = declaracao.Element("Rps").Element("IdentificacaoRps");
				int numero;
				ultimaNfse.TryGetValue(prestador, out numero);
				ultimaNfse[prestador] = ++numero;
				Nfse nota = new Nfse
				{
					Prestador = prestador,
					Numero = numero.ToString(),
					DataEmissao = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
					RpsNumero = (string)identificacao.Element("Numero"),
					RpsSerie = (string)identificacao.Element("Serie"),
					RpsTipo = (string)identificacao.Element("Tipo"),
					// The city writes OptanteSimplesNacional as 1 (yes) or 0 (no); ABRASF sends 1 or 2.
					Optante = (string)declaracao.Element("OptanteSimplesNacional") == "1" ? "1" : "0"
				};
				using (SHA1 sha = SHA1.Create())
					nota.CodigoVerificacao = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
						nota.Prestador + "|" + nota.Numero + "|" + nota.RpsNumero + "|" + nota.DataEmissao))).Replace("-", "").Substring(0, 8);
				rpsUsados.Add(prestador + "|" + nota.RpsNumero);
				lote.Notas.Add(nota);
			}
			string protocolo = (++ultimoProtocolo).ToString("D8");
			lotes[protocolo] = lote;
			XElement resposta = new XElement(raiz,
				new XElement("NumeroLote", (string)loteRps.Element("NumeroLote")),
				new XElement("DataRecebimento", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
				new XElement("Protocolo", protocolo));
			if (sincrono)
				resposta.Add(new XElement("ListaNfse", lote.Notas.Select(CompNfse)));
			return resposta;
		}

		private XElement ConsultaLote(XElement pedido)
		{
			string prestador = Documento(pedido.Element("Prestador").Element("CpfCnpj"));
			string protocolo = (string)pedido.Element("Protocolo");
			Lote lote;
			if (!lotes.TryGetValue(protocolo, out lote) || lote.Prestador != prestador)
				return Mensagens("ConsultarLoteRpsResposta", new[] { new[] { "E86", "Protocolo " + protocolo + " não encontrado.", "Informe o protocolo recebido no envio do lote." } });
			return new XElement("ConsultarLoteRpsResposta", new XElement("ListaNfse", lote.Notas.Select(CompNfse)));
		}

		private XElement Cancela(XElement pedido)
		{
			XElement identificacao = pedido.Element("Pedido").Element("InfPedidoCancelamento").Element("IdentificacaoNfse");
			string numero = (string)identificacao.Element("Numero");
			string prestador = Documento(identificacao.Element("CpfCnpj"));
			Nfse nota = lotes.Values.SelectMany(l => l.Notas).FirstOrDefault(n => n.Numero == numero && n.Prestador == prestador);
			if (nota == null)
				return Mensagens("CancelarNfseResposta", new[] { new[] { "E78", "NFS-e " + numero + " não encontrada.", "Informe o número de uma NFS-e emitida." } });
			if (nota.Cancelada)
				return Mensagens("CancelarNfseResposta", new[] { new[] { "E79", "NFS-e " + numero + " já está cancelada.", "Nenhuma ação necessária." } });
			nota.Cancelada = true;
			return new XElement("CancelarNfseResposta", new XElement("RetCancelamento", new XElement("NfseCancelamento", new XElement("Confirmacao",
				new XElement("Pedido", new XElement("InfPedidoCancelamento", new XElement("IdentificacaoNfse", new XElement("Numero", nota.Numero)))),
				new XElement("DataHora", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"))))));
		}
	}
}
