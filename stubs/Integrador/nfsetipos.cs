// Stand-in for the integrator's nfsetipos library: its request and reply types, with only the
// members the plug-in reads. Requests are read by XmlSerializer from the integrator's request
// files, with elements named as the members.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
	// ========= Requests =============================================================================================
	public class BeltaroEnviarLoteRpsEnvio
	{
		public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		public tcCredenciais Credenciais;
		[XmlArrayItem("ComplementoServico")]
		public tcComplementoServico[] ComplementoServicos;
	}

	public class BeltaroConsultarLoteRpsEnvio
	{
		public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
		public tcCredenciais Credenciais;
	}

	public class BeltaroConsultarNfseRpsEnvio
	{
		public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
		public tcCredenciais Credenciais;
	}

	public class BeltaroConsultarNfseEnvio
	{
		public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
	}

	public class BeltaroCancelarNfseEnvio
	{
		public CancelarNfseEnvio CancelarNfseEnvio;
		public tcCredenciais Credenciais;
	}

	/// <summary>The user and password for the city service's HTTP Basic authentication.</summary>
	public class tcCredenciais
	{
		public string Usuario;
		public string Senha;
	}

	public class EnviarLoteRpsEnvio
	{
		public tcLoteRps LoteRps;
	}

	public class ConsultarLoteRpsEnvio
	{
		public tcIdentificacaoPessoaEmpresa Prestador;
		public string Protocolo;
	}

	public class ConsultarNfseRpsEnvio
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public tcIdentificacaoPessoaEmpresa Prestador;
	}

	public class ConsultarNfseFaixaEnvio
	{
		public tcIdentificacaoPessoaEmpresa Prestador;
		public tcFaixa Faixa;
		public string Pagina;
	}

	public class tcFaixa
	{
		public string NumeroNfseInicial;
		public string NumeroNfseFinal;
	}

	public class CancelarNfseEnvio
	{
		public tcPedidoCancelamento Pedido;
	}

	public class tcPedidoCancelamento
	{
		public tcInfPedidoCancelamento InfPedidoCancelamento;
	}

	public class tcInfPedidoCancelamento
	{
		public tcIdentificacaoNfse IdentificacaoNfse;
		public sbyte CodigoCancelamento;
	}

	// ========= Identification ======================================================================================
	[XmlType(IncludeInSchema = false)]
	public enum ItemChoiceType { Cnpj, Cpf }

	/// <summary>A Cnpj or Cpf element, chosen by ItemElementName.</summary>
	public class tcCpfCnpj
	{
		[XmlElement("Cnpj", typeof(string))]
		[XmlElement("Cpf", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;

		[XmlIgnore]
		public ItemChoiceType ItemElementName;
	}

	public class tcIdentificacaoPessoaEmpresa
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	public class tcIdentificacaoRps
	{
		public string Numero;
		public string Serie;
		public sbyte Tipo;
	}

	public class tcIdentificacaoNfse
	{
		public string Numero;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int CodigoMunicipio;
	}

	// ========= Lot ==================================================================================================
	public class tcLoteRps
	{
		public string NumeroLote;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int QuantidadeRps;
		[XmlArrayItem("Rps")]
		public tcDeclaracaoPrestacaoServico[] ListaRps;
	}

	public class tcDeclaracaoPrestacaoServico
	{
		public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
	}

	public class tcInfDeclaracaoPrestacaoServico
	{
		public tcInfRps Rps;
		[XmlElement(DataType = "date")]
		public DateTime Competencia;
		public tcDadosServico Servico;
		public tcIdentificacaoPessoaEmpresa Prestador;
		public tcDadosTomador Tomador;
		public sbyte RegimeEspecialTributacao;
		[XmlIgnore]
		public bool RegimeEspecialTributacaoSpecified;
		public sbyte OptanteSimplesNacional;
		public sbyte IncentivoFiscal;
		public tcIBSCBS IBSCBS;
	}

	public class tcInfRps
	{
		public tcIdentificacaoRps IdentificacaoRps;
		[XmlElement(DataType = "date")]
		public DateTime DataEmissao;
		public sbyte Status;
		[XmlAttribute]
		public string Id;
	}

	/// <summary>
	/// The service of an RPS. As a ComplementoServico it also carries the PIS/COFINS and IBS/CBS
	/// rates of the lot.
	/// </summary>
	public class tcDadosServico
	{
		public tcValoresDeclaracaoServico Valores;
		public sbyte IssRetido;
		public sbyte ResponsavelRetencao;
		public string ItemListaServico;
		public int CodigoCnae;
		[XmlIgnore]
		public bool CodigoCnaeSpecified;
		public string CodigoTributacaoMunicipio;
		public string CodigoNbs;
		public string Discriminacao;
		public int CodigoMunicipio;
		public string CodigoPais;
		public sbyte ExigibilidadeISS;
		public string NumeroProcesso;
		public string tpRetPisCofins;
		public tcIBSCBSServico IBSCBS;
	}

	public class tcValoresDeclaracaoServico
	{
		public decimal ValorServicos;
		public decimal ValorDeducoes;
		[XmlIgnore]
		public bool ValorDeducoesSpecified;
		public decimal ValorPis;
		public decimal ValorCofins;
		public decimal ValorInss;
		public decimal ValorIr;
		public decimal ValorCsll;
		public decimal OutrasRetencoes;
		public decimal ValorIss;
		[XmlIgnore]
		public bool ValorIssSpecified;
		public decimal Aliquota;
		[XmlIgnore]
		public bool AliquotaSpecified;
		public decimal DescontoIncondicionado;
		[XmlIgnore]
		public bool DescontoIncondicionadoSpecified;
		public decimal DescontoCondicionado;
		[XmlIgnore]
		public bool DescontoCondicionadoSpecified;
		public string CSTPisCofins;
		public decimal AliquotaPis;
		public decimal AliquotaCofins;
	}

	public class tcComplementoServico
	{
		public tcDadosServico Servico;
	}

	// ========= Tomador ==============================================================================================
	public class tcDadosTomador
	{
		public tcIdentificacaoPessoaEmpresa IdentificacaoTomador;
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	public class tcEndereco
	{
		public string Endereco;
		public string Numero;
		public string Complemento;
		public string Bairro;
		public int CodigoMunicipio;
		public string Uf;
		public string Cep;
	}

	public class tcContato
	{
		public string Telefone;
		public string Email;
	}

	// ========= IBS/CBS ==============================================================================================
	public class tcIBSCBS
	{
		public string indFinal;
		public string cIndOp;
		public string tpEnteGov;
		public tcValoresIBSCBS valores;
	}

	public class tcValoresIBSCBS
	{
		public tcTrib trib;
	}

	public class tcTrib
	{
		public tcGIBSCBS gIBSCBS;
		public tcCompraGov gCompraGov;
		public tcTotal total;
	}

	public class tcGIBSCBS
	{
		public string CST;
		public string cClassTrib;
		public string cCredPres;
		public tcTribRegular gTribRegular;
		public tcDiferimento gDif;
	}

	public class tcTribRegular
	{
		public string CSTReg;
		public string cClassTribReg;
	}

	public class tcDiferimento
	{
		public decimal pDifUF;
		public decimal pDifMun;
		public decimal pDifCBS;
	}

	public class tcCompraGov
	{
		public decimal? pRedutor;
	}

	public class tcTotal
	{
		public tcIBSCBSTot IBSCBSTot;
	}

	public class tcIBSCBSTot
	{
		public decimal? vBCIBSCBS;
		public tcTotIBS gIBS;
		public tcTotCBS gCBS;
	}

	public class tcTotCBS
	{
		public decimal? vCBS;
	}

	public class tcTotIBS
	{
		public decimal? vIBS;
		public tcTotIBSUF gIBSUF;
		public tcTotIBSMun gIBSMun;
	}

	public class tcTotIBSUF
	{
		public decimal? vDif;
		public decimal? vIBSUF;
	}

	public class tcTotIBSMun
	{
		public decimal? vDif;
		public decimal? vIBSMun;
	}

	/// <summary>The IBS/CBS rates of a ComplementoServico.</summary>
	public class tcIBSCBSServico
	{
		public tcGIBSCBSServico gIBSCBS;
	}

	public class tcGIBSCBSServico
	{
		public tcGIBSUFServico gIBSUF;
		public tcGIBSMunServico gIBSMun;
		public tcGCBSServico gCBS;
	}

	public class tcGIBSUFServico
	{
		public decimal? pIBSUF;
		public tcRedAliquota gRed;
	}

	public class tcGIBSMunServico
	{
		public decimal? pIBSMun;
		public tcRedAliquota gRed;
	}

	public class tcGCBSServico
	{
		public decimal? pCBS;
		public tcRedAliquota gRed;
	}

	public class tcRedAliquota
	{
		public decimal? pAliqEfet;
	}

	// ========= Replies ==============================================================================================
	public class ConsultarNfseRpsResposta
	{
		public object Item;
	}

	public class ConsultarNfseFaixaResposta
	{
		public object Item;
	}

	public class ConsultarNfseFaixaRespostaListaNfse
	{
		public tcCompNfse[] CompNfse;
	}

	public class tcCompNfse
	{
		public tcNfse Nfse;
	}

	public class tcNfse
	{
		public tcInfNfse InfNfse;
		public string versao;
	}

	public class tcInfNfse
	{
	}

	public class ListaMensagemRetorno
	{
		public tcMensagemRetorno[] MensagemRetorno;
	}

	public class tcMensagemRetorno
	{
		public string Codigo;
		public string Mensagem;
		public string Correcao;
	}

	public class ListaMensagemRetornoLote
	{
		public tcMensagemRetornoLote[] MensagemRetorno;
	}

	public class tcMensagemRetornoLote
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public string Codigo;
		public string Mensagem;
	}
}
