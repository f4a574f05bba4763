/*
 * Builds one text of '*'-separated key:value fields for a single sales document, found by type
 * code and number, and exposes it to COM clients through a dispatch interface. CodigoBidimensional
 * runs three reads in sequence: the header query mapped into DocumentoModel, the per-country VAT
 * breakdown, and the exempt-amount total. Each read creates its own Database from the same
 * connection string. The breakdown and exemption readers first look up the document type's byTipo
 * to choose which line table and key columns to query. GeraCodigo then places the breakdown and
 * exemption fragments between the header fields H and N.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DalbeVel
{
    /// <summary>
    /// Late-bound COM callers reach the class through this dispatch interface, and DispId 1 is the
    /// id they use to invoke CodigoBidimensional.
    /// </summary>
    [Guid("CD1F8526-AF29-4908-A202-49F77AFE6C85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface OperacaoI
    {
        [DispId(1)]
        string CodigoBidimensional(string teDocumento_TipoP, int inDocumento_NumeroP , string coneccao);
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM sees only the members of OperacaoI, and the ProgId lets
    /// script clients create the object by the name Operacao.
    /// </summary>
    [Guid("E7B856C0-C10E-453D-B96A-FE751580AD19")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Operacao")]
    public class Operacao : OperacaoI
    {
        #region Class
            /// <summary>
            /// Holds one header row as strings that DevolveDocumento's SQL has already formatted,
            /// so GeraCodigo only has to concatenate them.
            /// </summary>
            public class DocumentoModel
            {
                public string Empresa_Contribuinte { get; set; }
                public string Cliente_Contribuinte { get; set; }
                public string Cliente_Pais { get; set; }
                public string Documento_Fiscal { get; set; }
                public string Estado { get; set; }
                public string Data { get; set; }
                public string Identificacao { get; set; }
                public string Codigo_Unico { get; set; }
                public string Total_Impostos { get; set; }
                public string Total { get; set; }
                public string Retencao { get; set; }
                public string Assinatura { get; set; }
                public string Certificado { get; set; }

                public DocumentoModel()
                {
                    Empresa_Contribuinte = "";
                    Cliente_Contribuinte = "";
                    Cliente_Pais = "";
                    Documento_Fiscal = "";
                    Estado = "";
                    Data = "";
                    Identificacao = "";
                    Codigo_Unico = "";
                    Total_Impostos = "";
                    Total = "";
                    Retencao = "";
                    Assinatura = "";
                    Certificado = "";
                }

                /// <summary>
                /// Reads each column by the alias used in DevolveDocumento's SELECT, so renaming an
                /// alias there makes this indexer throw. DBNull values become empty strings through
                /// ToString.
                /// </summary>
                public DocumentoModel(DataRow linha)
                {
                    Empresa_Contribuinte = linha["Empresa_Contribuinte"].ToString();
                    Cliente_Contribuinte = linha["Cliente_Contribuinte"].ToString();
                    Cliente_Pais = linha["Cliente_Pais"].ToString();
                    Documento_Fiscal = linha["Documento_Fiscal"].ToString();
                    Estado = linha["Estado"].ToString();
                    Data = linha["Data"].ToString();
                    Identificacao = linha["Identificacao"].ToString();
                    Codigo_Unico = linha["Codigo_Unico"].ToString();
                    Total_Impostos = linha["Total_Impostos"].ToString();
                    Total = linha["Total"].ToString();
                    Retencao = linha["Retencao"].ToString();
                    Assinatura = linha["Assinatura"].ToString();
                    Certificado = linha["Certificado"].ToString();
                }

            }
        #endregion

        /// <summary>
        /// Each helper opens its own connections, so one call makes several round trips. Any
        /// exception from a lookup, such as an unknown document code, reaches the COM caller
        /// unhandled.
        /// </summary>
        public string CodigoBidimensional(string teDocumento_TipoP, int inDocumento_NumeroP , string coneccao)
        {
            //---Obtem informação de cabeçalho relativa ao QrCode
            List<DocumentoModel> listaDocumento = DevolveDocumento(teDocumento_TipoP, inDocumento_NumeroP, coneccao);

            //---Obtem informação de linhas relativa ao QrCode (Taxas)
            string teTaxasL = Taxas(teDocumento_TipoP, inDocumento_NumeroP, coneccao);

            //---Obtem informação de linhas relativa ao QrCode (Isenções de IVA)
            string teIsencaoL = Isencao(teDocumento_TipoP, inDocumento_NumeroP, coneccao);

            // The order of fragments in the result is set by GeraCodigo, not by the order of the
            // calls above.
            return GeraCodigo(listaDocumento, teTaxasL, teIsencaoL, coneccao);
        }

        #region DevolveDocumento
            public List<DocumentoModel> DevolveDocumento(string teDocumento_TipoP, int inDocumento_NumeroP, string coneccao)
            {
                // Cliente_Contribuinte uses the header's own taxpayer number when inEntidade
                // equals inCliente, and the customer table's number otherwise. The customer value
                // has spaces, dots and hyphens already stripped, which is why it is compared with
                // 'CFinal' while the header value is compared with 'C. Final'. Either match
                // becomes 999999990. Identificacao is type, space, series, slash and number, for
                // example 'FT A/15'. When teSerie is empty, the company prefix plus the document
                // series take the place of the series.
                Database query = new Database(coneccao);
                // All formatting happens in SQL. Data uses style 112, giving eight digits in year,
                // month, day order. Money fields are cast to numeric(12,2) with any comma turned
                // into a dot, so 1234.5 becomes '1234.50'. Total adds moRetencao back onto
                // moTotal_Liquido when the retention is not zero. Assinatura joins characters 1,
                // 11, 21 and 31 of teAssinatura, or is '0' when that is empty. Codigo_Unico is '0'
                // when the code is null or empty, and otherwise the code, a hyphen and the number.
                // Estado is 'S' only for the requisition text 'Auto FA'.
                string strsql = "" +
                "SELECT Empresa_Contribuinte, " +
                "       CASE WHEN Cabecalhos.inEntidade = Cabecalhos.inCliente " +
                "            THEN CASE WHEN UPPER(Cabecalhos.teContribuinte) = UPPER('C. Final') THEN '999999990' ELSE Cabecalhos.teContribuinte END " +
                "            ELSE CASE WHEN UPPER(Cliente.Cliente_Contribuinte) = UPPER('CFinal') THEN '999999990' ELSE Cliente.Cliente_Contribuinte END " +
                "       END Cliente_Contribuinte, " +
                "       CASE WHEN  Cabecalhos.teDocumento_Tipo = 'MA' THEN 'PT' ELSE ISNULL(Cliente_Pais, 'PT') END AS Cliente_Pais,  " +
                "       Documento_Fiscal,  " +
                "       CASE WHEN UPPER(Cabecalhos.teRequisicao) = UPPER('Auto FA') " +
                "                             THEN 'S' " +
                "                             ELSE 'N' " +
                "       END Estado, " +
                "       convert(nvarchar(8), cast(Cabecalhos.dhData_Emissao as date), 112) Data, " +
                "       CASE WHEN Cabecalhos.teSerie!='' THEN Cabecalhos.teDocumento_Tipo + ' ' + Cabecalhos.teSerie + '/' + CAST(Cabecalhos.inDocumento_Numero AS nvarchar(20)) " +
                "           ELSE Cabecalhos.teDocumento_Tipo + ' ' + Empresa_Prefixo + Documento_Serie + '/' + CAST(Cabecalhos.inDocumento_Numero AS nvarchar(20)) " +
                "       END Identificacao, " +
                "       CASE WHEN ISNULL(Cabecalhos.teCodigo_Unico, '') = '' THEN '0' ELSE Cabecalhos.teCodigo_Unico+'-'+CAST(Cabecalhos.inDocumento_Numero AS nvarchar(20)) END Codigo_Unico, " +
                "       REPLACE(CAST(Cabecalhos.moTotal_Iva as numeric(12, 2)), ',', '.') Total_Impostos, " +
                "       CASE WHEN Cabecalhos.moRetencao = 0 THEN REPLACE(CAST(Cabecalhos.moTotal_Liquido as numeric(12, 2)), ',','.') ELSE REPLACE(CAST(Cabecalhos.moTotal_Liquido +Cabecalhos.moRetencao as numeric(12, 2)), ',','.') END Total,   " +
                "       REPLACE(CAST(Cabecalhos.moRetencao as numeric(12, 2)), ',', '.') Retencao, " +
                "       CASE WHEN Cabecalhos.teAssinatura <> '' " +
                "                THEN LEFT(Cabecalhos.teAssinatura,1) +SUBSTRING(Cabecalhos.teAssinatura, 11, 1) + SUBSTRING(Cabecalhos.teAssinatura, 21, 1) + SUBSTRING(Cabecalhos.teAssinatura, 31, 1) " +
                "                ELSE '0' " +
                "       END Assinatura, " +
                "       '214' Certificado " +
                "FROM tbvendas_Cabecalhos Cabecalhos " +
                "LEFT JOIN( " +
                "           SELECT byCodigo Empresa_Codigo, REPLACE(REPLACE(REPLACE(teContribuinte, ' ', ''), '.', ''), '-', '') Empresa_Contribuinte, ISNULL(tePrefixo, '')  Empresa_Prefixo " +
                "           FROM tbEmpresas " +
                "           ) Empresas ON Cabecalhos.byFilial = Empresas.Empresa_Codigo " +
                "LEFT JOIN( " +
                "           SELECT inCodigo Cliente_Codigo, REPLACE(REPLACE(REPLACE(teContribuinte, ' ',''), '.',''), '-','')  Cliente_Contribuinte, tePais Cliente_Pais " +
                "           FROM tbClientes " +
                "           ) Cliente ON Cabecalhos.inCliente = Cliente.Cliente_Codigo " +
                "LEFT JOIN( " +
                "           SELECT teCodigo Documento_Codigo, teDocumento_Fiscal Documento_Fiscal, ISNULL(teSerie,'') Documento_Serie " +
                "            FROM tbCCCliDocumentos " +
                "           ) Documento ON Cabecalhos.teDocumento_Tipo = Documento.Documento_Codigo " +
                "WHERE Cabecalhos.teDocumento_Tipo = @teDocumento_Tipo AND Cabecalhos.inDocumento_Numero = " + inDocumento_NumeroP + " " ;

                // The document number is written into the SQL as an int, while the type code goes
                // in as a parameter, with null sent as an empty string. Only the first result
                // table is read, and each of its rows becomes one model.
                return query.GetRegistos(strsql, new SqlParameter("@teDocumento_Tipo", teDocumento_TipoP ?? "")).Tables[0].AsEnumerable().Select(t => new DocumentoModel(t)).ToList();
            }
        #endregion

        #region Gera Código
            /// <summary>
            /// Each row overwrites strString, so the result is built from the last row, and an
            /// empty list returns an empty string. The tax and exemption fragments already carry
            /// their own leading '*', so they are inserted unchanged.
            /// </summary>
            public string GeraCodigo(List<DocumentoModel> listaDocumento, string teTaxasL, string teIsencaoL, string coneccao)
            {
                string strString = "";

                foreach (var linha in listaDocumento)
                {
                    // The regex removes only the uppercase letters A to Z, so a stored
                    // 'PT123456789' becomes '123456789'. Digits, lowercase letters and other
                    // characters remain.
                    strString = "A:" + Regex.Replace(linha.Empresa_Contribuinte, "[A-Z]", "")  +
                                "*B:" + linha.Cliente_Contribuinte +
                                "*C:" + linha.Cliente_Pais +
                                "*D:" + linha.Documento_Fiscal +
                                "*E:" + linha.Estado +
                                "*F:" + linha.Data +
                                "*G:" + linha.Identificacao +
                                "*H:" + linha.Codigo_Unico +
                                teTaxasL + teIsencaoL +
                                "*N:" + linha.Total_Impostos +
                                "*O:" + linha.Total +
                                "*Q:" + linha.Assinatura +
                                "*R:" + linha.Certificado;
                }
                return strString;
            }
        #endregion

        #region Taxas
            /// <summary>
            /// The result is one to three groups of I, J and K fields, or empty when no line of the
            /// document qualifies.
            /// </summary>
            public string Taxas(string teDocumento_TipoP, int inDocumento_NumeroP, string coneccao) 
            {
                return DevolveEspacoFiscal(teDocumento_TipoP, inDocumento_NumeroP, coneccao);
            }

             /// <summary>
             /// First finds which country codes the document's lines fall under. It then asks
             /// Iva_Espaco_FiscaL for one group per code, giving out the letters I, J and K in the
             /// order the branches below choose.
             /// </summary>
             public string DevolveEspacoFiscal(string teDocumento_TipoP, int inDocumento_NumeroP, string coneccao)
            {
                Database query = new Database(coneccao);
                string strsql2 = "";
                string strString = "";
                string teCampo2 = "";
                string teCampo1 = "";
                string tePaisL = "";
                string tePaisAC = "";
                string tePaisMA = "";
                string tePais = "";
                string tabela = "";

                 strsql2 = "SELECT byTipo FROM tbCCClidocumentos WHERE teCodigo = @teDocumento_Tipo ";
                // An unknown document code returns no row, so Rows[0] throws. A byTipo that is not
                // integer text makes int.Parse throw.
                int tipo = int.Parse(query.GetRegistos(strsql2, new SqlParameter("@teDocumento_Tipo", teDocumento_TipoP ?? "")).Tables[0].Rows[0].ItemArray[0].ToString());

                // The same byTipo mapping to table and columns is repeated in Iva_Espaco_FiscaL
                // and DevolveIsencao, and all three must stay in step.
                switch (tipo) 
                {
                    case 0:
                        tabela = "tbVendas_Linhas";
                        teCampo1 = "teDocumento_Tipo";
                        teCampo2 = "inDocumento_Numero";
                        break;
                    case 1:
                        tabela = "tbVendas_Guias_Linhas";
                        teCampo1 = "teGuia_Tipo";
                        teCampo2 = "inGuia_Numero";
                        break;
                    case 2:
                        tabela = "tbVendas_Encomendas_Linhas";
                        teCampo1 = "teEncomenda_Tipo";
                        teCampo2 = "inEncomenda_Numero";
                        break;
                }

                // Lists the distinct trimmed country codes of the lines through the tbIva rate
                // lookup. It skips lines whose first discount percentage is exactly 0.01, and
                // zero-rate lines with the listed motive codes, which DevolveIsencao reports under
                // L instead. Ordering by country means that, among several other codes, the
                // alphabetically last one is kept below.
                strsql2 = "SELECT tePais FROM ( " +
                "       SELECT distinct LTRIM(RTRIM(tePais)) tePais " +
                "       FROM " + tabela +" with (nolock) " +
                "       LEFT JOIN ( " +
                "                  SELECT nuTaxa, tePais " +
                "                  From tbIva with (nolock) " +
                "                 ) Iva " +
                "       ON nuIva_Taxa = nutaxa  " +
                "       LEFT JOIN ( " +
                "                  SELECT inCodigo Codigo, teCodigo Motivo_Codigo " +
                "                  From tbMotivos_Isencao_IVA with (nolock) " +
                "                  ) Motivos_Isencao_Iva  " +
                "       ON " + tabela + ".inMotivo_Isencao   = Motivos_Isencao_Iva.Codigo " +
                "       WHERE " + teCampo1 + " = @teDocumento_Tipo " +
                "       AND " + teCampo2 + " = " + inDocumento_NumeroP + " " +
                "       AND nuDesconto_Linha_Primeiro_Percentagem <> 0.01 " +

                //----As isenções que estão na tabela (tbMotivos_Isencao_IVA) entram no campo L e não neste subgrupo
                "       AND not (nuTaxa = 0 AND Motivos_Isencao_Iva.Motivo_Codigo IN ('M03','M11','M12','M13','M14','M15','M20','M99')) " +
                "  ) AS DADOS ORDER BY tePais ";


                // Codes are upper-cased. PT, PT-AC and PT-MA set their own variables and continue;
                // any other code overwrites tePaisL. A rate with no tbIva match gives NULL, read
                // as an empty string. Because NULL sorts first, a later code replaces it.
                foreach (DataRow linha in query.GetRegistos(strsql2, new SqlParameter("@teDocumento_Tipo", teDocumento_TipoP ?? "")).Tables[0].Rows)
                {
                    string tePaisLinha = linha.ItemArray[0].ToString().ToUpper();
                    switch (tePaisLinha)
                    {
                        case "PT":
                            tePais = "PT";
                            continue;
                        case "PT-AC":
                            tePaisAC = "PT-AC";
                            continue;
                        case "PT-MA":
                            tePaisMA = "PT-MA";
                            continue;
                    }
                    tePaisL = tePaisLinha;
                }
                
                //--Admite Paises PT, PT-AC, PT-MA
                if (tePais != "" && tePaisAC != "" && tePaisMA != "")
                {
                    strString = Iva_Espaco_FiscaL("I", "PT", teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", "PT-AC", teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("K", "PT-MA", teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                else if (tePaisL != "" && tePaisAC != "" && tePaisMA != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePaisL, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisAC, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("K", tePaisMA, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                else if (tePaisL != "" && tePaisAC != "" && tePais != "")
                {
                    // Here the other code comes last as K, after PT and PT-AC.
                    strString = Iva_Espaco_FiscaL("I", tePais, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisAC, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("K", tePaisL, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                else if (tePaisL != "" && tePaisMA != "" && tePais != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePais, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisMA, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("K", tePaisL, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT, PT-AC
                else if (tePais != "" && tePaisAC != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePais, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisAC, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT, PT-MA
                else if (tePais != "" && tePaisMA != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePais, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisMA, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT, PT-ES
                else if (tePais != "" && tePaisL != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePais, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisL, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT-AC, PT-MA
                else if (tePaisAC != "" && tePaisMA != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePaisAC, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisMA, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT-AC, PT-ES
                else if (tePaisAC != "" && tePaisL != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePaisL, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisAC, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT-MA, PT-ES
                else if (tePaisMA != "" && tePaisL != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePaisL, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                    strString += Iva_Espaco_FiscaL("J", tePaisMA, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT
                else if (tePais != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePais, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT-AC
                else if (tePaisAC != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePaisAC, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT-MA
                else if (tePaisMA != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePaisMA, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                //--Admite Paises PT-ES
                else if (tePaisL != "")
                {
                    strString = Iva_Espaco_FiscaL("I", tePaisL, teDocumento_TipoP, inDocumento_NumeroP, coneccao);
                }
                // Empty when no line passed the filter, since every branch needs at least one
                // non-empty code.
                return strString;
            }

            /// <summary>
            /// Builds one group for a country: '*', the letter, '1:' and the country, then for each
            /// VAT rate the summed net and tax amounts, in ascending rate order. The rate picks the
            /// field numbers. Rate 0 gives field 2 with the net only. Rates 4, 5 and 6 give 3 and
            /// 4; 9, 12 and 13 give 5 and 6. Rates 18, 22 and 23, and any other non-zero rate, give
            /// 7 and 8.
            /// </summary>
            public string Iva_Espaco_FiscaL(string teLetraP, string tePaisP, string teDocumento_TipoP, int inDocumento_NumeroP, string coneccao)
            {
                string strString = "";
                string tabela = "";
                string teCampo1 = "";
                string teCampo2 = "";
                Database query = new Database(coneccao);

                // An empty country returns the fixed '*I1:0' whatever letter is passed.
                // DevolveEspacoFiscal calls this only with non-empty codes.
                if (tePaisP == "")
                {
                    strString = "*I1:0";
                }
                else
                {
                    string strsql = "SELECT byTipo FROM tbCCClidocumentos WHERE teCodigo = @teDocumento_Tipo ";
                    int tipo = int.Parse(query.GetRegistos(strsql, new SqlParameter("@teDocumento_Tipo", teDocumento_TipoP ?? "")).Tables[0].Rows[0].ItemArray[0].ToString());


                    switch (tipo)
                    {
                        case 0:
                            tabela = "tbVendas_Linhas";
                            teCampo1 = "teDocumento_Tipo";
                            teCampo2 = "inDocumento_Numero";
                            break;
                        case 1:
                            tabela = "tbVendas_Guias_Linhas";
                            teCampo1 = "teGuia_Tipo";
                            teCampo2 = "inGuia_Numero";
                            break;
                        case 2:
                            tabela = "tbVendas_Encomendas_Linhas";
                            teCampo1 = "teEncomenda_Tipo";
                            teCampo2 = "inEncomenda_Numero";
                            break;
                    }

                    
                    // Sums the lines per nuIva_Taxa with the same exclusions as the country
                    // listing, restricted to tePais = @tePais. Each sum is formatted as
                    // numeric(12,2) with the dot swapped for a comma, and the loop swaps it back.
                    // So 100.5 is '100,50' here and '100.50' in the field.
                    string strsql3 = "SELECT nuIva_Taxa, cast(Replace(cast(Preco_Total_Descontado as numeric(12,2)),'.',',') AS NVARCHAR(100)) AS Preco_Total_Descontado, cast(Replace(cast(Iva_Total_Valor as numeric(12,2)),'.',',') AS NVARCHAR(100)) AS Iva_Total_Valor " +
                    " FROM (" +
                    "        SELECT nuIva_Taxa, SUM(moPreco_Total_Descontado) AS Preco_Total_Descontado, SUM(moIva_Total_Valor) AS Iva_Total_Valor" +
                    "       FROM " + tabela + " with (nolock) " +
                    "       LEFT JOIN ( " +
                    "                  SELECT nuTaxa, tePais " +
                    "                  From tbIva with (nolock) " +
                    "                  ) Iva  " +
                    "       ON nuIva_Taxa = nutaxa " +
                    "       LEFT JOIN ( " +
                    "                  SELECT inCodigo Codigo, teCodigo Motivo_Codigo " +
                    "                  From tbMotivos_Isencao_IVA with (nolock) " +
                    "                  ) Motivos_Isencao_Iva  " +
                    "       ON " + tabela +".inMotivo_Isencao   = Motivos_Isencao_Iva.Codigo " +
                    "       WHERE " + teCampo1 + " = @teDocumento_Tipo " +
                    "       AND " + teCampo2 + " = " + inDocumento_NumeroP + "" +
                    "       AND nuDesconto_Linha_Primeiro_Percentagem <> 0.01 " +
                    "       AND tePais = @tePais " +

                    //----As isenções que estão na tabela (tbMotivos_Isencao_IVA) entram no campo L e não neste subgrupo
                    "       AND not (nutaxa = 0 AND Motivo_Codigo IN ('M03','M11','M12','M13','M14','M15','M20','M99')) " +
                    "       GROUP BY nuIva_Taxa " +
                    "      ) AS DADOS ORDER BY nuIva_Taxa";
                    DataRowCollection rows = query.GetRegistos(strsql3, new SqlParameter("@teDocumento_Tipo", teDocumento_TipoP ?? ""), new SqlParameter("@tePais", tePaisP ?? "")).Tables[0].Rows;
                    strString = "*" + teLetraP + "1:" + tePaisP;
                    foreach (DataRow linha in rows)
                    {
                        // Rates are compared as exact doubles, so a stored 23.00 matches 23.0. Two
                        // rates in the same band, such as 22 and 23, each append their own pair of
                        // fields.
                        double nuIva_Taxa = double.Parse(linha.ItemArray[0].ToString());
                        if (nuIva_Taxa != 0.0)
                        {
                            if (nuIva_Taxa == 4.0 || nuIva_Taxa == 5.0 || nuIva_Taxa == 6.0)
                            {
                                strString = strString + "*" + teLetraP + "3:" + linha.ItemArray[1].ToString().Replace(",", ".");
                                strString = strString + "*" + teLetraP + "4:" + linha.ItemArray[2].ToString().Replace(",", ".");
                            }
                            else if (nuIva_Taxa == 9.0 || nuIva_Taxa == 12.0 || nuIva_Taxa == 13.0)
                            {
                                strString = strString + "*" + teLetraP + "5:" + linha.ItemArray[1].ToString().Replace(",", ".");
                                strString = strString + "*" + teLetraP + "6:" + linha.ItemArray[2].ToString().Replace(",", ".");
                            }
                            else if (nuIva_Taxa == 18.0 || nuIva_Taxa == 22.0 || nuIva_Taxa == 23.0)
                            {
                                strString = strString + "*" + teLetraP + "7:" + linha.ItemArray[1].ToString().Replace(",", ".");
                                strString = strString + "*" + teLetraP + "8:" + linha.ItemArray[2].ToString().Replace(",", ".");
                            }
                            else
                            {
                                strString = strString + "*" + teLetraP + "7:" + linha.ItemArray[1].ToString().Replace(",", ".");
                                strString = strString + "*" + teLetraP + "8:" + linha.ItemArray[2].ToString().Replace(",", ".");
                            }
                        }
                        else
                        {
                            // Zero-rate lines that get here have none of the listed motive codes,
                            // and only their net total is written.
                            strString = strString + "*" + teLetraP + "2:" + linha.ItemArray[1].ToString().Replace(",", ".");
                        }
                    }
                }
                return strString;
            }
        #endregion

        #region Isencao
            /// <summary>
            /// Returns '*L:' plus the exempt net total, or an empty string.
            /// </summary>
            public string Isencao(string teDocumento_TipoP, int inDocumento_NumeroP, string coneccao) 
            {
                return DevolveIsencao(teDocumento_TipoP, inDocumento_NumeroP, coneccao);
            }

             /// <summary>
             /// Sums exactly the zero-rate lines with the listed motive codes that the per-country
             /// queries leave out. It has no tbIva join, so the total is not split by country.
             /// </summary>
             public string DevolveIsencao(string teDocumento_TipoP, int inDocumento_NumeroP, string coneccao)
            {
                Database query = new Database(coneccao);
                string strsql3 = "";
                string tabela = "";
                string teCampo1 = "";
                string teCampo2 = "";
                string strString = "";

                DataSet registos = query.GetRegistos("SELECT byTipo FROM tbCCClidocumentos WHERE teCodigo = @teDocumento_Tipo ", new SqlParameter("@teDocumento_Tipo", teDocumento_TipoP ?? ""));
                // Throws when the document code is unknown, as in DevolveEspacoFiscal.
                int tipo = int.Parse(registos.Tables[0].Rows[0].ItemArray[0].ToString());

                
                switch (tipo)
                {
                    case 0:
                        tabela = "tbVendas_Linhas";
                        teCampo1 = "teDocumento_Tipo";
                        teCampo2 = "inDocumento_Numero";
                        break;
                    case 1:
                        tabela = "tbVendas_Guias_Linhas";
                        teCampo1 = "teGuia_Tipo";
                        teCampo2 = "inGuia_Numero";
                        break;
                    case 2:
                        tabela = "tbVendas_Encomendas_Linhas";
                        teCampo1 = "teEncomenda_Tipo";
                        teCampo2 = "inEncomenda_Numero";
                        break;                   
                }
                // SUM over no matching lines yields NULL, and the outer WHERE drops both NULL and
                // zero totals. In those cases the result has no row.
                strsql3 = "SELECT cast(Replace(cast(Preco_Total_Descontado as numeric(12,2)),'.',',') AS NVARCHAR(100)) AS Preco_Total_Descontado " +
                       "FROM ( " +
                       "       SELECT SUM(moPreco_Total_Descontado) AS Preco_Total_Descontado " +
                       "       FROM " + tabela + " with (nolock) " +
                //----Inclui as isenções que estão na tabela (tbMotivos_Isencao_IVA)
                "       LEFT JOIN ( " +
                "                  SELECT inCodigo Codigo, teCodigo Motivo_Codigo " +
                "                  From tbMotivos_Isencao_IVA with (nolock) " +
                "                  ) Motivos_Isencao_Iva  " +
                "       ON " + tabela + ".inMotivo_Isencao   = Motivos_Isencao_Iva.Codigo " +
                "       WHERE " + teCampo1 + " = @teDocumento_Tipo " +
                "       AND " + teCampo2 + " = " + inDocumento_NumeroP + "" +
                "       AND nuDesconto_Linha_Primeiro_Percentagem <> 0.01 " +
                "       AND nuIva_Taxa = 0 AND Motivos_Isencao_Iva.Motivo_Codigo IN ('M03','M11','M12','M13','M14','M15','M20','M99') " +
                "  ) AS DADOS WHERE Preco_Total_Descontado<>0 ";

                DataSet dataSet = query.GetRegistos(strsql3, new SqlParameter("@teDocumento_Tipo", teDocumento_TipoP ?? ""));
                // No row, or a value of exactly '0', leaves the result empty. Otherwise the comma
                // from the SQL formatting becomes a dot again, so '45,00' gives '*L:45.00'.
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    string teValor = dataSet.Tables[0].Rows[0].ItemArray[0].ToString();
                    if (teValor != "0")
                    {
                        strString = "*L:" + teValor.Replace(",", ".");
                    }
                }
                return strString;
            }
        #endregion
    }
}
