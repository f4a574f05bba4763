-- Sample data: one company, one customer, the document types, the VAT rates and exemption reasons,
-- and one invoice, FT 1, with lines at 23% and 6%, one exempt under M07 and one under M99
INSERT INTO tbEmpresas VALUES (1, 'PT 500 100 200', NULL);
INSERT INTO tbClientes VALUES (7, '123-456-789', 'PT');
INSERT INTO tbCCCliDocumentos VALUES ('FT', 'FT', '2026', 0), ('GT', 'GT', '2026', 1), ('NE', 'NE', '2026', 2);
INSERT INTO tbIva VALUES (23, 'PT'), (13, 'PT'), (6, 'PT'), (0, 'PT'), (16, 'PT-AC'), (9, 'PT-AC'), (4, 'PT-AC'), (22, 'PT-MA'), (12, 'PT-MA'), (5, 'PT-MA');
INSERT INTO tbMotivos_Isencao_IVA VALUES (1, 'M07'), (2, 'M99');
INSERT INTO tbvendas_Cabecalhos VALUES ('FT', 1, '', 1, 7, 7, '123456789', '', '2026-12-10 10:30', 'JJ4KL7XB', 24.20, 184.20, 0,
    'Xw2pHn3kQe8yMd1Sv0TbRa5ZcLu7Jf4GoWiK9sNqEx6PrYmDhBtVlAjCgUzF');
INSERT INTO tbVendas_Linhas VALUES ('FT', 1, 23, 0, NULL, 100, 23), ('FT', 1, 6, 0, NULL, 20, 1.20), ('FT', 1, 0, 0, 1, 30, 0), ('FT', 1, 0, 0, 2, 10, 0);
