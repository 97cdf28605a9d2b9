/*
 * Runs each plug-in job end to end, through the IPluginSolucao interface, against a local Servico
 * that listens on a free loopback port and is created for each test. Each test reads example
 * requests with Ambiente.Le, calls a job with the reply returned by ref, and reads elements from
 * that reply with Valor. Sending a lot writes a file under controle named after the CNPJ and the
 * RPS number. Queries and cancellations rely on a lot sent earlier in the same Ambiente.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using nfsetipos;
using plugins;
using ServicoPrefeitura;
using Xunit;

namespace Tests
{
	/// <summary>Each job run as the integrator runs it, through the city stand-in on a free port.</summary>
	public class JobsTests : IDisposable
	{
		private readonly nfsecomum.IPluginSolucao plugin = new plugin_ipm_atendenet_204_rtc();
		private readonly Servico servico;
		private readonly string url;

		public JobsTests()
		{
			// Port 0 lets the system choose a free port. The listener is stopped so that Servico
			// can bind to that port.
			TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
			livre.Start();
			int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
			livre.Stop();
			servico = new Servico(porta);
			url = "http://127.0.0.1:" + porta + "/";
		}

		public void Dispose()
		{
			// ConsultarLoteRpsDeEnvioSincrono also disposes servico itself, so in that test
			// Dispose runs twice.
			servico.Dispose();
		}

		/// <summary>The text of the i-th element of that name in the reply.</summary>
		public static string Valor(string resposta, string elemento, int i = 0)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(resposta);
			XmlNodeList nos = doc.GetElementsByTagName(elemento, "*");
			// Returns null when there are fewer than i + 1 matches, so tests can check that an
			// element is absent with Assert.Null.
			return nos.Count > i ? nos[i].InnerText : null;
		}

		private string EnviaLote()
		{
			string resposta = null;
			plugin.BeltaroEnviarLoteRps(Ambiente.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, null, ref resposta);
			return resposta;
		}

		private string ConsultaLote(string protocolo)
		{
			var envio = Ambiente.Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
			// The protocol is replaced so that the query targets a lot sent earlier, or an unknown
			// one.
			envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
			string resposta = null;
			plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
			return resposta;
		}

		[Fact]
		public void EnviarLoteRps()
		{
			using (new Ambiente())
			{
				string resposta = EnviaLote();
				// The first send is given lot number 1. Its protocol is also saved in the control
				// file for RPS 101.
				Assert.Equal("1", Valor(resposta, "NumeroLote"));
				Assert.Contains("T", Valor(resposta, "DataRecebimento"));
				Assert.Equal(Valor(resposta, "Protocolo"), Valor(File.ReadAllText("controle/11222333000181.NF101"), "Protocolo"));

				// Sending the same lot again is refused with E10, and the reply carries no
				// protocol.
				resposta = EnviaLote();
				Assert.Null(Valor(resposta, "Protocolo"));
				Assert.Equal("E10", Valor(resposta, "Codigo"));
			}
		}

		[Fact]
		public void RpsFormatadoPrefixaOPrimeiroRps()
		{
			// rpsFormatado 2026 prefixes the first RPS, so 101 becomes 202600101. The new number
			// shows in the control file name and in both query replies.
			using (new Ambiente("rpsFormatado", "2026"))
			{
				string protocolo = Valor(EnviaLote(), "Protocolo");
				Assert.True(File.Exists("controle/11222333000181.NF202600101"));
				Assert.Equal("202600101", Valor(ConsultaLote(protocolo), "Numero", 1));

				string resposta = null;
				plugin.BeltaroConsultarNfseRps(Ambiente.Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"), url, null, ref resposta);
				Assert.Equal("202600101", Valor(resposta, "Numero", 1));
			}
		}

		[Fact]
		public void EnviarLoteRpsSincrono()
		{
			string resposta = null;
			// Le reads from an absolute path, so the request can be loaded outside any Ambiente.
			var envio = Ambiente.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
			using (new Ambiente())
				plugin.BeltaroEnviarLoteRpsSincrono(envio, url, null, 1, 5, ref resposta);
			Assert.Equal("1", Valor(resposta, "Protocolo"));

			foreach (var rps in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
				rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero += "0";
			// With envioSincrono set to sim, the ordinary send job is expected to reply with
			// protocol 3.
			using (new Ambiente("envioSincrono", "sim"))
				plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
			Assert.Equal("3", Valor(resposta, "Protocolo"));
		}

		[Fact]
		public void ConsultarLoteRps()
		{
			using (new Ambiente())
			{
				string resposta = ConsultaLote(Valor(EnviaLote(), "Protocolo"));
				// A processed lot reports Situacao 4. The first Numero is the lot number and the
				// second is the RPS number.
				Assert.Equal("4", Valor(resposta, "Situacao"));
				Assert.Equal("1", Valor(resposta, "Numero"));
				Assert.Equal("101", Valor(resposta, "Numero", 1));

				// An unknown protocol gives Situacao 3 and error E86.
				resposta = ConsultaLote("99999999");
				Assert.Equal("3", Valor(resposta, "Situacao"));
				Assert.Equal("E86", Valor(resposta, "Codigo"));
			}
		}

		[Fact]
		public void ConsultarLoteRpsDeEnvioSincrono()
		{
			using (new Ambiente("envioSincrono", "sim"))
			{
				string protocolo = Valor(EnviaLote(), "Protocolo");
				// The service is stopped before the query, so the query for a synchronously sent
				// lot has to be answered without reaching the service.
				servico.Dispose();
				string resposta = ConsultaLote(protocolo);
				Assert.Equal("4", Valor(resposta, "Situacao"));
				Assert.Equal(protocolo, Valor(resposta, "Numero"));
				Assert.Equal("101", Valor(resposta, "Numero", 1));
			}
		}

		[Fact]
		public void ConsultarNfseRps()
		{
			using (new Ambiente())
			{
				EnviaLote();
				var envio = Ambiente.Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
				string resposta = null;
				plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
				Assert.Equal("1", Valor(resposta, "Numero"));
				Assert.Equal("101", Valor(resposta, "Numero", 1));

				// An RPS number that was never sent gives error E99.
				envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "999";
				plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
				Assert.Equal("E99", Valor(resposta, "Codigo"));
			}
		}

		[Fact]
		public void CancelarNfse()
		{
			using (new Ambiente())
			{
				EnviaLote();
				var envio = Ambiente.Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
				string resposta = null;
				DateTime antes = DateTime.Now;
				plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
				// DataHora must parse in this exact format and fall within a minute of the call.
				Assert.InRange(DateTime.ParseExact(Valor(resposta, "DataHora"), "yyyy-MM-ddTHH:mm:ss", null), antes.AddMinutes(-1), DateTime.Now.AddMinutes(1));
				Assert.Equal("1", Valor(resposta, "Numero"));
				Assert.NotNull(Valor(resposta, "RetCancelamento"));

				// Cancelling the same note a second time gives error E79.
				plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
				Assert.Equal("E79", Valor(resposta, "Codigo"));
			}
		}

		[Fact]
		public void ConsultarNfseNaoImplementada()
		{
			string resposta = null;
			plugin.BeltaroConsultarNfse(Ambiente.Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml"), url, null, ref resposta);
			// No Ambiente is used. The reply's message names the job, followed by a space.
			Assert.Contains("BeltaroConsultarNfse ", Valor(resposta, "Mensagem"));
		}
	}
}
