-- Stand-in data for the Gestores ERP database: a small made-up company. Branch 1 keeps the
-- registrations, branch 2 shares them through cad_filiais_compartilhar_dados, branch 3 is
-- inactive. One product is registered with its tax setups and a photo; seg_tabela holds the
-- counters of the registration branch.

insert into cad_filiais (cod_filial, fantasia, razao_social, cnpj, cidade, uf, crt, sit) values
    (1, 'Mercado Exemplo', 'Mercado Exemplo Ltda', '12.345.678/0001-90', 'Campinas', 'SP', '3', 'A'),
    (2, '', 'Mercado Exemplo Filial Ltda', '12.345.678/0002-71', 'Santos', 'SP', '3', 'A'),
    (3, 'Mercado Exemplo Antigo', 'Mercado Exemplo Antigo Ltda', '12.345.678/0003-52', 'Sorocaba', 'SP', '3', 'I');

insert into cad_filiais_compartilhar_dados (cod_filial, filial_comp) values (1, 2);

insert into seg_usuario (id_usuario, cod_usuario, desc_usuario, id_pessoa, sit) values
    (7, 'operador', 'OPERADOR CORE', 70, 'A');

insert into est_local_estoque (id_local, cod_filial, cod_local, desc_local, sit) values
    (11, 1, 1, 'DEPOSITO MATRIZ', 'A'),
    (21, 2, 1, 'DEPOSITO FILIAL', 'A');

insert into tab_configuracao (cod_filial, id_local, sit) values (1, 11, 'A'), (2, 21, 'A');

insert into est_marca (id_marca, cod_filial, cod_marca, desc_marca, sit) values
    (11, 1, 1, 'SERRA AZUL', 'A'),
    (12, 1, 2, 'MARCA ANTIGA', 'I'),
    (13, 1, 3, 'AGUAS DO VALE', 'A'),
    (21, 2, 1, 'MARCA DA FILIAL', 'A');

insert into est_grupo (id_grupo, cod_filial, cod_grupo, desc_grupo, custo_operacional, sit) values
    (11, 1, 1, 'BEBIDAS', 0, 'A');
insert into est_subgrupo (id_subgrupo, id_grupo, cod_filial, cod_subgrupo, desc_subgrupo, custo_operacional, sit) values
    (11, 11, 1, 1, 'AGUAS', 0, 'A');
insert into cad_unidade (id_unidade, cod_filial, cod_unidade, sigla_un, desc_un, fracionar, sit) values
    (11, 1, 1, 'UN', 'UN', 'S', 'A');

insert into cal_icms (id_calc_icms, cod_calc_icms, cod_filial, desc_calc_icms, cenario_mix, sit) values
    (11, 1, 1, 'ICMS CST 060 - ICMS ST RETIDO - SEM FCP - SEM BENEFICIO', 'CORE', 'A');
insert into cal_icms_uf (id_calc_uf, cod_calc_uf, id_calc_icms, cod_filial, tipo, uf_origem, uf_destino, cfop, cst, aliq_icms, sit) values
    (11, 1, 11, 1, 'V', 'SP', 'SP', '5405', '060', 0, 'A');
insert into fis_figura (id_figura, cod_figura, cod_filial, desc_figura, cst_venda, aliq_pis, aliq_cofins, nat_rec, cst_compra_j, sit) values
    (11, 1, 1, 'PIS/COFINS CST 04 - Nat 001', '04', 0, 0, '001', '70', 'A');
insert into cal_ibs_cbs (id_calc_ibs_cbs, cod_calc_ibs_cbs, cod_filial, desc_calc_ibs_cbs, sit) values
    (11, 1, 1, 'IBS/CBS CST 000 - Class 000001', 'A');
insert into cal_ibs_cbs_nfe (id_ibs_cbs_nfe, cod_ibs_cbs_nfe, id_calc_ibs_cbs, cod_filial, uf_origem, uf_destino, tipo, cst_ibs_cbs, classtrib, sit) values
    (11, 1, 11, 1, 'SP', 'SP', 'V', '000', '000001', 'A');
insert into cal_ibs_cbs_nfce (id_ibs_cbs_nfce, cod_ibs_cbs_nfce, id_calc_ibs_cbs, cod_filial, tipo_documento, uf_origem, cst_ibs_cbs, classtrib, sit) values
    (11, 1, 11, 1, 'CF', 'SP', '000', '000001', 'A');

insert into est_produto (id_produto, cod_produto, cod_filial, cod_barra, desc_produto, desc_pdv, ncm, cest, unidade,
    id_grupo, id_subgrupo, id_marca, id_unidade, id_local, id_calc_icms, id_figura, id_calc_ibs_cbs,
    data_cadastro, inativo, preco_venda, sit) values
    (11, 1, 1, '7891000000011', 'AGUA MINERAL SERRA AZUL 500ML', 'AGUA MINERAL SERRA AZUL', '22011000', '0300100', 'UN',
    11, 11, 11, 11, 11, 11, 11, 11,
    date '2026-01-05', 'N', 2.5, 'A');

insert into est_produto_foto (id_foto, cod_foto, id_produto, cod_filial, desc_foto, foto, padrao, sit) values
    (11, 1, 11, 1, 'Foto', '\xffd8ffd9'::bytea, 'S', 'A');

insert into seg_tabela (tabela, cod_filial, seq) values
    ('est_produto', 1, 1),
    ('est_grupo', 1, 1),
    ('est_subgrupo', 1, 1),
    ('est_marca', 1, 3),
    ('cad_unidade', 1, 1),
    ('cal_icms', 1, 1),
    ('cal_icms_uf', 1, 1),
    ('calc_icms_ecf', 1, 0),
    ('fis_figura', 1, 1),
    ('cal_ibs_cbs', 1, 1),
    ('cal_ibs_cbs_nfe', 1, 1),
    ('cal_ibs_cbs_nfce', 1, 1),
    ('est_produto_preco', 1, 0),
    ('est_estoque', 1, 0),
    ('est_produto_foto', 1, 1);
