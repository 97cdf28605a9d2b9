// Stand-in for the integrator's Funcoes library: the per-company settings ("complementos") read
// from integrador_nfse.xml, and XML loading, with only the members the plug-in calls.
using System.Xml;

namespace Funcoes
{
	public static class FunGenericas
	{
		/// <summary>
		/// Reads integrador_nfse.xml in the working directory: a root with one entry per company,
		/// whose first child is its CNPJ. Returns the text of that company's child named chave, or
		/// an empty string when the company or the key is absent. Throws when the file can't be read.
		/// </summary>
		public static string BuscaComplementosConfigurador(string cnpj, string chave)
		{
			XmlDocument config = new XmlDocument();
			config.Load("integrador_nfse.xml");
			foreach (XmlNode empresa in config.DocumentElement.ChildNodes)
			{
				if (empresa.FirstChild.InnerText == cnpj && empresa[chave] != null)
					return empresa[chave].InnerText;
			}
			return "";
		}

		public static XmlDocument CriaXmlDocument(string xml)
		{
			XmlDocument documento = new XmlDocument();
			documento.LoadXml(xml);
			return documento;
		}
	}
}
