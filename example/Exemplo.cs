// The integrator's part for one call: reads a request file into the integrator's type of the
// operation, calls that operation on the plug-in with the service URL and no certificate, and
// prints the reply. Run it in a directory holding integrador_nfse.xml.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Exemplo
{
	public static class Programa
	{
		public static int Main(string[] args)
		{
			nfsecomum.IPluginSolucao plugin = new plugins.plugin_ipm_atendenet_204_rtc();
			string resposta = null;
			switch (args.Length == 3 ? args[0] : "")
			{
				case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, ref resposta); break;
				case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, 1, 5, ref resposta); break;
				case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], null, ref resposta); break;
				case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], null, ref resposta); break;
				case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), args[2], null, ref resposta); break;
				case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), args[2], null, ref resposta); break;
				default:
					Console.WriteLine("uso: Exemplo <EnviarLoteRps|EnviarLoteRpsSincrono|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse|CancelarNfse> <arquivo do pedido> <url do serviço>");
					return 1;
			}
			Console.WriteLine(resposta);
			return 0;
		}

		private static T Le<T>(string arquivo)
		{
			using (FileStream leitor = File.OpenRead(arquivo))
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
		}
	}
}
