-- Stand-in for Microsoft SQL Server (the PHC database) for local runs and tests; not part of the product.
-- A small PHC-shaped catalogue. Columns carry SQL Server type names so the stand-in answers with those types.

CREATE TABLE taxasiva (codigo INT NOT NULL PRIMARY KEY, taxa DECIMAL(5,2) NOT NULL);
INSERT INTO taxasiva (codigo, taxa) VALUES (1, 23), (2, 13), (3, 6);

CREATE TABLE stfami (ref NVARCHAR(18) NOT NULL PRIMARY KEY, nome NVARCHAR(60) NOT NULL);
INSERT INTO stfami (ref, nome) VALUES
  ('HCAM', 'H CAMISAS'), ('HPOL', 'H POLOS'), ('HCAL', 'H CALCAS'), ('HACE', 'H ACESSORIOS'),
  ('HMEI', 'H MEIAS'), ('HCXP', 'H CAIXAS PRESENTES'), ('HCAS', 'H CASACOS'), ('MVES', 'M VESTIDOS');

-- Articles. u_designweb is the "Descrição para site"; inactivo marks an article out of sale.
CREATE TABLE st (
  ref NVARCHAR(18) NOT NULL PRIMARY KEY,
  design NVARCHAR(60) NOT NULL,
  u_designweb NVARCHAR(100) NULL,
  usr1 NVARCHAR(40) NULL,
  familia NVARCHAR(18) NULL,
  u_subfam NVARCHAR(60) NULL,
  u_genero NVARCHAR(20) NULL,
  u_epoca NVARCHAR(20) NULL,
  u_material NVARCHAR(100) NULL,
  u_cuidados NVARCHAR(200) NULL,
  u_destaque BIT NOT NULL DEFAULT 0,
  epv1 DECIMAL(19,6) NOT NULL,
  stock DECIMAL(16,3) NOT NULL DEFAULT 0,
  tabiva INT NOT NULL,
  inactivo BIT NOT NULL DEFAULT 0,
  ousrdata DATETIME NULL);
INSERT INTO st (ref, design, u_designweb, usr1, familia, u_subfam, u_genero, u_epoca, u_material, u_cuidados, u_destaque, epv1, stock, tabiva, inactivo, ousrdata) VALUES
  ('CAL001', 'CALCA CHINO ALGODAO', 'Calças Chino Algodão', 'NORTADA', 'HCAL', 'Chino', 'HOMEM', '2025', '98% Algodão, 2% Elastano', 'Lavar a 30º', 0, 59.9, 0, 1, 0, '2024-09-02 10:15:00'),
  ('CAM001', 'CAMISA OXFORD', 'Camisa Oxford Slim', 'ATLANTICO', 'HCAM', 'Manga Comprida', 'HOMEM', '2025', '100% Algodão', 'Lavar a 40º', 1, 39.9, 0, 1, 0, '2024-08-20 09:00:00'),
  ('CAM002', 'CAMISA LINHO', NULL, 'ATLANTICO', 'HCAM', 'Manga Curta', 'HOMEM', '2026', '100% Linho', NULL, 0, 45, 0, 1, 0, '2025-03-01 12:00:00'),
  ('CAP001', 'CAIXA PRESENTE', 'Caixa Presente', 'ATLANTICO', 'HCXP', NULL, 'HOMEM', NULL, NULL, NULL, 0, 3.5, 40, 2, 0, NULL),
  ('CIN001', 'CINTO PELE', 'Cinto em Pele', 'NORTADA', 'HACE', 'Cintos', 'HOMEM', '2025', 'Pele', NULL, 0, 29.95, 7, 1, 0, NULL),
  ('MEI001', 'MEIAS PACK 3', 'Meias Pack 3', 'NORTADA', 'HMEI', NULL, 'HOMEM', '2026', 'Algodão', NULL, 0, 12, 25, 3, 0, NULL),
  ('OLD001', 'CAMISOLA ANTIGA', 'Camisola Clássica', 'NORTADA', 'HCAM', NULL, 'HOMEM', '2019', NULL, NULL, 0, 19.9, 2, 1, 1, '2019-01-10 08:30:00'),
  ('POL001', 'POLO PIQUE', 'Polo Piqué', 'ATLANTICO', 'HPOL', 'Manga Curta', 'HOMEM', '2026', '100% Algodão', 'Lavar a 30º', 1, 29.9, 0, 1, 0, NULL),
  ('SEM001', 'CASACO SEM FAMILIA', 'Casaco Acolchoado', 'NORTADA', NULL, NULL, 'HOMEM', '2025', NULL, NULL, 0, 89, 0, 1, 0, NULL),
  ('VES001', 'VESTIDO MIDI', 'Vestido Midi', 'ATLANTICO', 'MVES', NULL, 'MULHER', '2026', 'Viscose', NULL, 0, 49.9, 0, 1, 0, NULL);

-- Colour/size grid of the variable articles; codvar is the supplier's style code of the row.
CREATE TABLE stcortam (
  ref NVARCHAR(18) NOT NULL,
  cor NVARCHAR(30) NULL,
  tam NVARCHAR(10) NULL,
  codvar NVARCHAR(30) NULL,
  stock DECIMAL(16,3) NOT NULL DEFAULT 0,
  inactivo BIT NOT NULL DEFAULT 0);
INSERT INTO stcortam (ref, cor, tam, codvar, stock, inactivo) VALUES
  ('CAL001', NULL, '40', NULL, 3, 0), ('CAL001', NULL, '42', NULL, 5, 0), ('CAL001', NULL, '44', NULL, 0, 0),
  ('CAM001', 'BRANCO', 'S', 'OX-BR', 2, 0), ('CAM001', 'BRANCO', 'M', 'OX-BR', 4, 0), ('CAM001', 'BRANCO', 'L', 'OX-BR', 1, 0),
  ('CAM001', 'AZUL', 'M', 'OX-AZ', 6, 0), ('CAM001', 'AZUL', 'L', 'OX-AZ', 3, 1),
  ('CAM002', 'BEGE', 'M', NULL, 2, 0), ('CAM002', 'BEGE', 'L', NULL, 1.5, 0),
  ('POL001', 'MARINHO', 'M', 'PQ-MA', 8, 0), ('POL001', 'MARINHO', 'L', 'PQ-MA', 0, 0), ('POL001', 'BRANCO', 'M', 'PQ-BR', 5, 0),
  ('SEM001', 'VERDE', 'L', NULL, 2, 0),
  ('VES001', 'PRETO', 'S', NULL, 4, 0), ('VES001', 'PRETO', 'M', NULL, 2, 0);

-- Stock per warehouse (armazem) for the same rows.
CREATE TABLE sa (
  ref NVARCHAR(18) NOT NULL,
  armazem INT NOT NULL,
  cor NVARCHAR(30) NULL,
  tam NVARCHAR(10) NULL,
  stock DECIMAL(16,3) NOT NULL DEFAULT 0);
INSERT INTO sa (ref, armazem, cor, tam, stock) VALUES
  ('CAM001', 1, 'BRANCO', 'M', 3), ('CAM001', 2, 'BRANCO', 'M', 1), ('CAM001', 1, 'AZUL', 'M', 6),
  ('CIN001', 1, NULL, NULL, 5), ('CIN001', 2, NULL, NULL, 2), ('POL001', 2, 'MARINHO', 'M', 8);

-- Price lists (tabela) that replace the article's retail price when the connection names one.
CREATE TABLE u_tabprecos (ref NVARCHAR(18) NOT NULL, tabela NVARCHAR(10) NOT NULL, preco DECIMAL(19,6) NOT NULL);
INSERT INTO u_tabprecos (ref, tabela, preco) VALUES ('CAM001', 'SALDOS', 29.9), ('POL001', 'SALDOS', 24.5);
