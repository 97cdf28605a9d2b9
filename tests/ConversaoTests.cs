/*
 * Checks how the plug-in turns the integrator's request types into the city's types, and how it
 * converts the city's replies back. Most tests read the example lot with Ambiente.Le, change one
 * field through an ajuste lambda, and convert it inside an Ambiente whose complements set the
 * plug-in's options for that run. Converte returns both converted RPS so that one test can compare
 * the two cases. Serializa and Documento turn a converted lot into XML that can be searched by
 * local name. The remaining tests call the plug-in's static helpers and its reply conversion
 * directly.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfsetipos;
using plugins;
using Xunit;
using Cidade = nfse_ipm_atendenet_204_rtc;

namespace Tests
{
	public class ConversaoTests
	{
		/// <summary>
		/// xUnit builds a new class instance for each test, so each test gets its own plug-in
		/// object.
		/// </summary>
		private readonly plugin_ipm_atendenet_204_rtc plugin = new plugin_ipm_atendenet_204_rtc();

		/// <summary>Serializes the lot as the plug-in does before sending it.</summary>
		private static string Serializa(Cidade.EnviarLoteRpsEnvio env)
		{
			// ToArray copies the whole buffer whatever the stream position is, so the stream needs
			// no rewind after Serialize.
			MemoryStream stream = new MemoryStream();
			new XmlSerializer(typeof(Cidade.EnviarLoteRpsEnvio)).Serialize(stream, env);
			return Encoding.UTF8.GetString(stream.ToArray());
		}

		private static XmlDocument Documento(string xml)
		{
			XmlDocument doc = new XmlDocument();
			// Callers search with GetElementsByTagName and the "*" namespace, so elements match by
			// local name whatever namespace the plug-in writes.
			doc.LoadXml(xml);
			return doc;
		}

		[Fact]
		public void LoteConvertidoTemORaizQueOPluginRetiraEORpsNaOrdem()
		{
			// Without complements, the example configuration is used as it is.
			using (new Ambiente())
			{
				var envio = Ambiente.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
				string xml = Serializa(plugin.ConverteEnviarLoteRpsEnvio(envio));

				// The whole start tag is compared, so any change to the namespace declarations, or
				// to their order, fails this test.
				Assert.Contains("<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", xml);
				XmlDocument doc = Documento(xml);
				// The first Numero in document order belongs to the first RPS, which is 101 in the
				// example lot.
				Assert.Equal("101", doc.GetElementsByTagName("Numero", "*")[0].InnerText);
				XmlNodeList valores = doc.GetElementsByTagName("Valores", "*");
				// The first RPS has tpRetPisCofins 0, the second 1.
				Assert.NotNull(valores[0]["PisCofins"]);
				Assert.Null(valores[0]["ValorPis"]);
				Assert.Equal("6.50", valores[1]["ValorPis"].InnerText);
				Assert.Null(valores[1]["PisCofins"]);
				Assert.Equal("9.00", doc.GetElementsByTagName("vCBS", "*")[0].InnerText);
			}
		}

		/// <summary>Converts the example lot, changed by ajuste, with the given complements set.</summary>
		private Cidade.tcInfDeclaracaoPrestacaoServico[] Converte(Action<BeltaroEnviarLoteRpsEnvio> ajuste, params string[] complementos)
		{
			// The Ambiente is disposed before the arrays are returned, which restores the working
			// directory. The converted objects stay usable because they live only in memory.
			using (new Ambiente(complementos))
			{
				var envio = Ambiente.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
				// ajuste runs on the deserialized request before conversion, so a test can change
				// any field of the example.
				ajuste(envio);
				var lote = plugin.ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps;
				// Only the first two RPS are returned, so the example lot must hold at least two.
				return new[] { lote[0].InfDeclaracaoPrestacaoServico, lote[1].InfDeclaracaoPrestacaoServico };
			}
		}

		private static tcInfDeclaracaoPrestacaoServico Rps(BeltaroEnviarLoteRpsEnvio envio, int i)
		{
			// Reaches the i-th RPS of the integrator's request, for use inside ajuste lambdas.
			return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
		}

		[Fact]
		public void ComplementosDaConversao()
		{
			// serieRPS replaces the series, lower-cased.
			Assert.Equal("b", Converte(e => { }, "serieRPS", "B")[0].Rps.IdentificacaoRps.Serie);

			// ArredondarValorISS recomputes the ISS over the services and rounds half to even:
			// 617.25 / 2 × 2% × 2 = 12.345 gives 12.34.
			Action<BeltaroEnviarLoteRpsEnvio> valores = e => { Rps(e, 0).Servico.Valores.ValorServicos = 617.25m; Rps(e, 0).Servico.Valores.ValorIss = 99m; };
			Assert.Equal(12.34m, Converte(valores, "ArredondarValorISS", "SIM")[0].Servico.Valores.ValorIss);
			// Without the complement, the ISS of 99 given in the request is kept unchanged.
			Assert.Equal(99m, Converte(valores)[0].Servico.Valores.ValorIss);

			// Each Ambiente reloads the example configuration, so formataNumero applies only
			// inside this block. Here the cancellation carries 123, taken from 999900000123.
			using (new Ambiente("formataNumero", "sim"))
			{
				var cancelamento = Ambiente.Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
				cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "999900000123";
				Assert.Equal("123", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

				// numeroNotaPrefeitura "s" keeps the city's number as it is.
				Assert.Equal("999900000057", plugin_ipm_atendenet_204_rtc.VerificaNumeroNfseParam("11222333000181", "999900000057"));
			}
			// With numeroNotaPrefeitura set to n, the results swap: the cancellation keeps the
			// full number, and VerificaNumeroNfseParam cuts 999900000057 down to 57.
			using (new Ambiente("numeroNotaPrefeitura", "n"))
			{
				var cancelamento = Ambiente.Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
				cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "999900000123";
				Assert.Equal("999900000123", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
				Assert.Equal("57", plugin_ipm_atendenet_204_rtc.VerificaNumeroNfseParam("11222333000181", "999900000057"));
			}
		}

		[Fact]
		public void RetencaoPisCofinsEExigibilidade()
		{
			// The first RPS, and the first complement, get tpRetPisCofins 2. The second RPS gets
			// ExigibilidadeISS 4 and a country code from its complement.
			var rps = Converte(e =>
			{
				Rps(e, 0).Servico.tpRetPisCofins = "2";
				Rps(e, 1).Servico.ExigibilidadeISS = 4;
				e.ComplementoServicos[1].Servico.CodigoPais = "1058";
				e.ComplementoServicos[0].Servico.tpRetPisCofins = "2";
			});
			// With tpRetPisCofins 2, the separate PIS amount is dropped and the PisCofins group
			// carries a base of 1000.
			Assert.False(rps[0].Servico.Valores.ValorPisSpecified);
			Assert.Equal(1000m, rps[0].Servico.Valores.PisCofins.BaseCalculo);
			// tpRetPisCofins 1 keeps the amounts, and the first complement's 2 adds the group.
			Assert.True(rps[1].Servico.Valores.ValorPisSpecified);
			Assert.Equal(3.00m, rps[1].Servico.Valores.PisCofins.AliquotaCofins);

			// The first RPS keeps its incidence city. With ExigibilidadeISS 4, the second leaves
			// MunicipioIncidencia unspecified and takes CodigoPais 1058 from its complement.
			Assert.True(rps[0].Servico.MunicipioIncidenciaSpecified);
			Assert.Equal(4205407, rps[0].Servico.MunicipioIncidencia);
			Assert.False(rps[1].Servico.MunicipioIncidenciaSpecified);
			Assert.Equal("1058", rps[1].Servico.CodigoPais);
		}

		[Fact]
		public void TomadorExteriorEContato()
		{
			// The first buyer gets Uf "ex", a foreign country code and no phone. The second buyer
			// loses its email.
			var rps = Converte(e =>
			{
				Rps(e, 0).Tomador.Endereco.Uf = "ex";
				Rps(e, 0).Servico.CodigoPais = "0132";
				Rps(e, 0).Tomador.Contato.Telefone = null;
				Rps(e, 1).Tomador.Contato.Email = null;
			});
			// For the foreign buyer, no address item is written and the country code passes
			// through. A national buyer keeps its address with the state mapped to tsUf.
			Assert.Null(rps[0].TomadorServico.Item);
			Assert.Equal("0132", rps[0].Servico.CodigoPais);
			// Contato lists only the fields that are present, as matching pairs of
			// ItemsElementName and Items.
			Assert.Equal(new[] { Cidade.ItemsChoiceType.Email }, rps[0].TomadorServico.Contato.ItemsElementName);
			Assert.Equal(new[] { "maria@example.com" }, rps[0].TomadorServico.Contato.Items);
			Assert.Equal(Cidade.tsUf.SC, ((Cidade.tcEndereco)rps[1].TomadorServico.Item).Uf);
			Assert.Equal(new[] { Cidade.ItemsChoiceType.Telefone }, rps[1].TomadorServico.Contato.ItemsElementName);

			// A contact with no fields at all becomes a null Contato. A full contact lists
			// Telefone before Email.
			rps = Converte(e => { Rps(e, 0).Tomador.Contato = new tcContato(); });
			Assert.Null(rps[0].TomadorServico.Contato);
			Assert.Equal(new[] { Cidade.ItemsChoiceType.Telefone, Cidade.ItemsChoiceType.Email }, rps[1].TomadorServico.Contato.ItemsElementName);
		}

		[Fact]
		public void SemIBSCBSOuTpRetPisCofinsORpsERecusado()
		{
			// A missing IBSCBS or an empty tpRetPisCofins makes the conversion throw an
			// ArgumentException that names the field. Converte's using still disposes the Ambiente
			// when this happens.
			Assert.Contains("IBSCBS", Assert.Throws<ArgumentException>(() => Converte(e => Rps(e, 1).IBSCBS = null)).Message);
			Assert.Contains("tpRetPisCofins", Assert.Throws<ArgumentException>(() => Converte(e => Rps(e, 0).Servico.tpRetPisCofins = "")).Message);
		}

		[Fact]
		public void AliquotaEfetivaIBSCBS()
		{
			// Sets an effective CBS rate of 0.54 in the first complement. The expected result
			// keeps pCBS at 0.90, puts 0.54 in both pAliqEfetCBS and pRedAliqCBS, and leaves the
			// state part at an effective 0.10 with no reduction.
			var ibscbs = Converte(e => e.ComplementoServicos[0].Servico.IBSCBS.gIBSCBS.gCBS.gRed = new tcRedAliquota { pAliqEfet = 0.54m })[0].Servico.IBSCBS;
			Assert.Equal(0.10m, ibscbs.valores.uf.pAliqEfetUF);
			Assert.Equal(0m, ibscbs.valores.uf.pRedAliqUF);
			Assert.Equal(0.90m, ibscbs.valores.fed.pCBS);
			Assert.Equal(0.54m, ibscbs.valores.fed.pAliqEfetCBS);
			Assert.Equal(0.54m, ibscbs.valores.fed.pRedAliqCBS);
		}

		[Fact]
		public void RetornaNumeroNfse()
		{
			// The expected results: 999900000057 gives 57, 000123 gives 123, and 12A, which holds
			// a letter, comes back unchanged.
			Assert.Equal("57", plugin_ipm_atendenet_204_rtc.retornaNumeroNfse("999900000057"));
			Assert.Equal("123", plugin_ipm_atendenet_204_rtc.retornaNumeroNfse("000123"));
			Assert.Equal("12A", plugin_ipm_atendenet_204_rtc.retornaNumeroNfse("12A"));
		}

		[Fact]
		public void CodigoDeQuatroDigitosDaListaDeServicos()
		{
			// Both "1401" and "14.01" map to Item1401. "14.1" maps to Item0101, so a single digit
			// after the dot does not reach item 1401.
			Assert.Equal(Cidade.tsItemListaServico.Item1401, plugin.RetornaItemListaServico("1401"));
			Assert.Equal(Cidade.tsItemListaServico.Item1401, plugin.RetornaItemListaServico("14.01"));
			Assert.Equal(Cidade.tsItemListaServico.Item0101, plugin.RetornaItemListaServico("14.1"));
		}

		[Fact]
		public void ConverteConsultarLoteRpsResposta()
		{
			// Here the city's reply comes as escaped text inside an <r> element rather than as
			// child elements.
			string nota = "<r>&lt;ConsultarLoteRpsResposta&gt;&lt;ListaNfse&gt;&lt;CompNfse&gt;&lt;Nfse&gt;&lt;InfNfse&gt;&lt;Numero&gt;7&lt;/Numero&gt;&lt;CodigoVerificacao&gt;AB12&lt;/CodigoVerificacao&gt;" +
				"&lt;DataEmissao&gt;2026-12-14T10:00:00&lt;/DataEmissao&gt;&lt;/InfNfse&gt;&lt;/Nfse&gt;&lt;/CompNfse&gt;&lt;/ListaNfse&gt;&lt;/ConsultarLoteRpsResposta&gt;</r>";
			using (new Ambiente())
			{
				string resposta = plugin.ConverteConsultarLoteRpsResposta(nota);
				// When a note is found, the converted reply has Situacao 4, and the note's number
				// and verification code are copied.
				Assert.Equal("4", JobsTests.Valor(resposta, "Situacao"));
				Assert.Equal("7", JobsTests.Valor(resposta, "Numero"));
				Assert.Equal("AB12", JobsTests.Valor(resposta, "CodigoVerificacao"));

				// When the reply is an unwrapped list of messages, the result has Situacao 3, and
				// each message's code and text are carried over.
				resposta = plugin.ConverteConsultarLoteRpsResposta("<ConsultarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E86</Codigo>" +
					"<Mensagem>Protocolo não encontrado.</Mensagem><Correcao>.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>");
				Assert.Equal("3", JobsTests.Valor(resposta, "Situacao"));
				Assert.Equal("E86", JobsTests.Valor(resposta, "Codigo"));
				Assert.Equal("Protocolo não encontrado.", JobsTests.Valor(resposta, "Mensagem"));
			}
		}
	}
}
