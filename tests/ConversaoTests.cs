using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using plugins;
using Xunit;

namespace Tests
{
	public class ConversaoTests
	{
		private readonly plugin_ipm_atendenet_204_rtc plugin = new plugin_ipm_atendenet_204_rtc();

		/// <summary>Serializes the lot as the plug-in does before sending it.</summary>
		private static string Serializa(nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio env)
		{
			MemoryStream stream = new MemoryStream();
			new XmlSerializer(typeof(nfse_ipm_atendenet_204_rtc.EnviarLoteRpsEnvio)).Serialize(stream, env);
			return Encoding.UTF8.GetString(stream.ToArray());
		}

		private static XmlDocument Documento(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		[Fact]
		public void LoteConvertidoTemORaizQueOPluginRetiraEORpsNaOrdem()
		{
			using (new Ambiente())
			{
				var envio = Ambiente.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
				string xml = Serializa(plugin.ConverteEnviarLoteRpsEnvio(envio));

				Assert.Contains("<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", xml);
				XmlDocument doc = Documento(xml);
				Assert.Equal("101", doc.GetElementsByTagName("Numero", "*")[0].InnerText);
				XmlNodeList valores = doc.GetElementsByTagName("Valores", "*");
				// The first RPS has tpRetPisCofins 0, the second 1.
				Assert.NotNull(valores[0]["PisCofins"]);
				Assert.Null(valores[0]["ValorPis"]);
				Assert.Equal("6.50", valores[1]["ValorPis"].InnerText);
				Assert.Null(valores[1]["PisCofins"]);
			}
		}
	}
}
