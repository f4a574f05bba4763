// Runs against the stand-in for SQL Server that stubs/start.sh starts on a fresh database
using System;
using System.Data.SqlClient;
using Xunit;

namespace DalbeVel.Tests
{
    public class OperacaoTests
    {
        /// <summary>
        /// Same port default and credentials as the server in stubs/SqlServer/Program.cs;
        /// Encrypt=false is needed because that server declines encryption at prelogin.
        /// </summary>
        static readonly string Ligacao = "Data Source=127.0.0.1," + (Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433") +
            ";Initial Catalog=dalbevel;User ID=sa;Password=sa;Encrypt=false";
        static readonly Database Base = new Database(Ligacao);

        /// <summary>
        /// Seeds, once for the class, the rows every test reads; nothing is cleared, so each Codigo
        /// call uses its own type and number.
        /// </summary>
        static OperacaoTests()
        {
            Base.UpdateRegistos(
                "INSERT INTO tbEmpresas VALUES (1, 'PT 500 100 200', 'A'); " +
                "INSERT INTO tbClientes VALUES (7, '123-456-789', 'PT'), (11, 'C. Final', 'PT'), (12, '987654321', 'PT'); " +
                "INSERT INTO tbCCCliDocumentos VALUES ('FT', 'FT', '2026', 0), ('GT', 'GT', '2026', 1), ('NE', 'NE', '2026', 2); " +
                "INSERT INTO tbIva VALUES (23, 'PT'), (6, 'PT'), (0, 'PT'), (16, 'PT-AC'), (22, 'PT-MA'); " +
                "INSERT INTO tbMotivos_Isencao_IVA VALUES (1, 'M07'), (2, 'M99')");
        }

        // Loads a document with its lines, (taxa, desconto, motivo, preco, iva) tuples, and asks for its code
        static string Codigo(string tipo, int numero, string linhas, string serie = "", int entidade = 7, int cliente = 7,
            string contribuinte = "123456789", string requisicao = "", string atcud = "JJ4KL7XB", string retencao = "0")
        {
            // Any type other than FT or GT goes to the order lines table.
            string tabela = tipo == "FT" ? "tbVendas_Linhas" : tipo == "GT" ? "tbVendas_Guias_Linhas" : "tbVendas_Encomendas_Linhas";
            // Every "(" in linhas gets the type and number put after it, so "(6, 0, NULL, 20,
            // 1.20)" for FT 1 becomes "('FT', 1, 6, 0, NULL, 20, 1.20)"; line values therefore
            // can't hold parentheses, and an empty linhas inserts the header alone.
            Base.UpdateRegistos("INSERT INTO tbvendas_Cabecalhos VALUES ('" + tipo + "', " + numero + ", '" + serie + "', 1, " + entidade + ", " +
                cliente + ", '" + contribuinte + "', '" + requisicao + "', '2026-12-10 10:30', '" + atcud + "', 24.20, 184.20, " + retencao +
                ", 'Xw2pHn3kQe8yMd1Sv0TbRa5ZcLu7Jf4GoWiK')" + (linhas == "" ? "" : "; INSERT INTO " + tabela + " VALUES " + linhas.Replace("(", "('" + tipo + "', " + numero + ", ")));
            return new Operacao().CodigoBidimensional(tipo, numero, Ligacao);
        }

        [Fact]
        public void CodigoBidimensional_de_uma_fatura()
        {
            // The 6% line gives I3 20.00 and I4 1.20, the zero-rate lines split into I2 30.00 for
            // reason 1 and L 10.00 for reason 2, and the 23% line with 0.01 in its second field is
            // left out of I7 100.00 and I8 23.00.
            Assert.Equal("A:500100200*B:123456789*C:PT*D:FT*E:N*F:20261210*G:FT A2026/1*H:JJ4KL7XB-1" +
                "*I1:PT*I2:30.00*I3:20.00*I4:1.20*I7:100.00*I8:23.00*L:10.00*N:24.20*O:184.20*Q:X8R4*R:214",
                Codigo("FT", 1, "(23, 0, NULL, 100, 23), (6, 0, NULL, 20, 1.20), (0, 0, 1, 30, 0), (0, 0, 2, 10, 0), (23, 0.01, NULL, 5, 1.15)"));
        }

        [Fact]
        public void GetRegistos_le_linhas_com_e_sem_parametros()
        {
            Assert.Equal(3, Base.GetRegistos("SELECT teCodigo FROM tbCCCliDocumentos").Tables[0].Rows.Count);
            var linhas = Base.GetRegistos("SELECT byTipo FROM tbCCCliDocumentos WHERE teCodigo = @teCodigo", new SqlParameter("@teCodigo", "GT")).Tables[0].Rows;
            Assert.Equal(1, linhas.Count);
            Assert.Equal("1", linhas[0][0].ToString());
        }

        [Fact]
        public void UpdateRegistos_altera_o_registo()
        {
            // The change to client 12 is not undone, so later tests see tePais 'ES' for it.
            Assert.True(Base.UpdateRegistos("UPDATE tbClientes SET tePais = 'ES' WHERE inCodigo = 12"));
            Assert.Equal("ES", Base.GetRegistos("SELECT tePais FROM tbClientes WHERE inCodigo = 12").Tables[0].Rows[0][0]);
        }

        [Fact]
        public void Guias_e_encomendas_leem_as_suas_linhas()
        {
            Assert.Contains("*I1:PT*I7:50.00*I8:11.50*N:", Codigo("GT", 1, "(23, 0, NULL, 50, 11.50)"));
            Assert.Contains("*I1:PT*I3:40.00*I4:2.40*L:8.00*N:", Codigo("NE", 1, "(6, 0, NULL, 40, 2.40), (0, 0, 2, 8, 0)"));
        }

        [Fact]
        public void Espacos_fiscais_PT_PT_AC_e_PT_MA_dao_I_J_e_K()
        {
            Assert.Contains("*I1:PT*I7:10.00*I8:2.30*J1:PT-AC*J7:20.00*J8:3.20*K1:PT-MA*K7:30.00*K8:6.60*N:",
                Codigo("FT", 2, "(23, 0, NULL, 10, 2.30), (16, 0, NULL, 20, 3.20), (22, 0, NULL, 30, 6.60)"));
        }

        [Fact]
        public void Consumidor_final_da_999999990()
        {
            Assert.Contains("*B:999999990*", Codigo("FT", 3, "", contribuinte: "C. Final"));
            // With entidade 5 the expected B comes from the client row instead of the header:
            // client 11's 'C. Final' gives 999999990 and client 12 gives 987654321.
            Assert.Contains("*B:999999990*", Codigo("FT", 4, "", entidade: 5, cliente: 11));
            Assert.Contains("*B:987654321*", Codigo("FT", 5, "", entidade: 5, cliente: 12));
        }

        [Fact]
        public void Cabecalho_Auto_FA_serie_ATCUD_vazio_e_retencao()
        {
            Assert.Equal("A:500100200*B:123456789*C:PT*D:FT*E:S*F:20261210*G:FT 2025B/6*H:0*N:24.20*O:194.20*Q:X8R4*R:214",
                Codigo("FT", 6, "", serie: "2025B", requisicao: "Auto FA", atcud: "", retencao: "10"));
        }

        [Fact]
        public void Numero_sem_documento_da_texto_vazio()
        {
            // No header was inserted for FT 99, so the code is an empty string.
            Assert.Equal("", new Operacao().CodigoBidimensional("FT", 99, Ligacao));
        }
    }
}
