using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

// The plug-in reads and writes in the working directory, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A fresh working directory holding the example's integrador_nfse.xml, with the given
	/// complements of the example company set; the previous directory is restored on Dispose.
	/// </summary>
	public sealed class Ambiente : IDisposable
	{
		public static readonly string Exemplo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplo");
		private readonly string anterior = Directory.GetCurrentDirectory();

		public Ambiente(params string[] complementos)
		{
			string pasta = Path.Combine(Path.GetTempPath(), "nfse-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(pasta);
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(Exemplo, "integrador_nfse.xml"));
			for (int i = 0; i < complementos.Length; i += 2)
				config.DocumentElement.FirstChild[complementos[i]].InnerText = complementos[i + 1];
			config.Save(Path.Combine(pasta, "integrador_nfse.xml"));
			Directory.SetCurrentDirectory(pasta);
		}

		/// <summary>Reads an example request file into the integrator's type, as the integrator does.</summary>
		public static T Le<T>(string arquivo)
		{
			using (var leitor = File.OpenRead(Path.Combine(Exemplo, arquivo)))
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(anterior);
		}
	}
}
