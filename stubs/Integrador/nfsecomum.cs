// Stand-in for the integrator's nfsecomum library: the interface through which the integrator
// calls a plug-in, its log and its shared routines, with only the members the plug-in calls.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
	/// <summary>The operations that the integrator calls on a city plug-in.</summary>
	public interface IPluginSolucao
	{
		void RetornaURLs(ref string producao, ref string homologacao);
		void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
		void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
	}

	public static class Log
	{
		/// <summary>Appends the line, after the date and time, to integrador.log in the working directory.</summary>
		public static void WriteLine(string linha)
		{
			File.AppendAllText("integrador.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
		}
	}

	public static class Rotinas
	{
		/// <summary>An ABRASF ListaMensagemRetorno saying that the named operation is not implemented.</summary>
		public static string OperacaoNaoImplementada(string operacao)
		{
			return "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operação " + operacao +
				" não implementada</Mensagem><Correcao>Utilize uma operação implementada para este município.</Correcao></MensagemRetorno></ListaMensagemRetorno>";
		}
	}
}
