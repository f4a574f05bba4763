-- Tables and columns of the sales system's database that Operacao reads
CREATE TABLE tbvendas_Cabecalhos (
    teDocumento_Tipo nvarchar(10),
    inDocumento_Numero int,
    teSerie nvarchar(20),
    byFilial tinyint,
    inEntidade int,
    inCliente int,
    teContribuinte nvarchar(30),
    teRequisicao nvarchar(50),
    dhData_Emissao datetime,
    teCodigo_Unico nvarchar(70),
    moTotal_Iva money,
    moTotal_Liquido money,
    moRetencao money,
    teAssinatura nvarchar(255)
);

CREATE TABLE tbEmpresas (
    byCodigo tinyint,
    teContribuinte nvarchar(30),
    tePrefixo nvarchar(10)
);

CREATE TABLE tbClientes (
    inCodigo int,
    teContribuinte nvarchar(30),
    tePais nvarchar(10)
);

CREATE TABLE tbCCCliDocumentos (
    teCodigo nvarchar(10),
    teDocumento_Fiscal nvarchar(10),
    teSerie nvarchar(20),
    byTipo tinyint
);

CREATE TABLE tbIva (
    nuTaxa numeric(5, 2),
    tePais nvarchar(10)
);

CREATE TABLE tbMotivos_Isencao_IVA (
    inCodigo int,
    teCodigo nvarchar(10)
);

CREATE TABLE tbVendas_Linhas (
    teDocumento_Tipo nvarchar(10),
    inDocumento_Numero int,
    nuIva_Taxa numeric(5, 2),
    nuDesconto_Linha_Primeiro_Percentagem numeric(5, 2),
    inMotivo_Isencao int,
    moPreco_Total_Descontado money,
    moIva_Total_Valor money
);

CREATE TABLE tbVendas_Guias_Linhas (
    teGuia_Tipo nvarchar(10),
    inGuia_Numero int,
    nuIva_Taxa numeric(5, 2),
    nuDesconto_Linha_Primeiro_Percentagem numeric(5, 2),
    inMotivo_Isencao int,
    moPreco_Total_Descontado money,
    moIva_Total_Valor money
);

CREATE TABLE tbVendas_Encomendas_Linhas (
    teEncomenda_Tipo nvarchar(10),
    inEncomenda_Numero int,
    nuIva_Taxa numeric(5, 2),
    nuDesconto_Linha_Primeiro_Percentagem numeric(5, 2),
    inMotivo_Isencao int,
    moPreco_Total_Descontado money,
    moIva_Total_Valor money
);
