-- Stand-in for the Gestores ERP database (PostgreSQL): only the tables and columns that CORE's
-- Gestores repository and sequence service read or write, with plain types. Not the real schema.

create table cad_filiais (
    cod_filial integer primary key,
    fantasia varchar(60),
    razao_social varchar(60),
    cnpj varchar(18),
    cidade varchar(60),
    uf char(2),
    crt varchar(1),
    sit char(1),
    data_ex date
);

create table cad_filiais_compartilhar_dados (
    cod_filial integer not null,
    filial_comp integer not null
);

create table seg_tabela (
    tabela varchar(60) not null,
    cod_filial integer not null,
    seq integer not null default 0,
    primary key (tabela, cod_filial)
);

create table seg_usuario (
    id_usuario bigint primary key,
    cod_usuario varchar(30),
    desc_usuario varchar(60),
    id_pessoa bigint,
    sit char(1)
);

create table est_local_estoque (
    id_local bigint primary key,
    cod_filial integer not null,
    cod_local integer not null,
    desc_local varchar(60),
    sit char(1),
    data_ex date
);

create table tab_configuracao (
    cod_filial integer primary key,
    id_local bigint,
    sit char(1),
    data_ex date
);

create table est_grupo (
    id_grupo bigint primary key,
    cod_filial integer not null,
    cod_grupo integer not null,
    desc_grupo varchar(60),
    custo_operacional numeric(15,4),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table est_subgrupo (
    id_subgrupo bigint primary key,
    id_grupo bigint,
    cod_filial integer not null,
    cod_subgrupo integer not null,
    desc_subgrupo varchar(60),
    custo_operacional numeric(15,4),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table est_marca (
    id_marca bigint primary key,
    cod_filial integer not null,
    cod_marca integer not null,
    desc_marca varchar(60),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table cad_unidade (
    id_unidade bigint primary key,
    cod_filial integer not null,
    cod_unidade integer not null,
    sigla_un varchar(6),
    desc_un varchar(60),
    fracionar char(1),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table cal_icms (
    id_calc_icms bigint primary key,
    cod_calc_icms integer not null,
    cod_filial integer not null,
    desc_calc_icms varchar(100),
    cenario_mix varchar(20),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1), data_ex date
);

create table cal_icms_uf (
    id_calc_uf bigint primary key,
    cod_calc_uf integer not null,
    id_calc_icms bigint not null references cal_icms,
    cod_filial integer not null,
    tipo varchar(30),
    id_sub_tipo integer,
    uf_origem varchar(2),
    uf_destino varchar(2),
    cfop varchar(5),
    cst varchar(3),
    csosn varchar(3),
    aliq_icms numeric(15,4),
    aliq_reducao numeric(15,4),
    pfcp numeric(15,4),
    mva numeric(15,4),
    aliq_icms_st numeric(15,4),
    st_reducao numeric(15,4),
    modbc varchar(2),
    cbenef varchar(10),
    aliq_icms_diferido numeric(15,4),
    aliq_icms_monofasico numeric(15,4),
    ccredpresumido varchar(10),
    pcredpresumido numeric(15,4),
    calcular_icms_desonerado char(1),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table calc_icms_ecf (
    id_calc_ecf bigint primary key,
    cod_calc_ecf integer not null,
    id_calc_icms bigint not null references cal_icms,
    cod_filial integer not null,
    st char(1),
    cst varchar(3),
    csosn varchar(3),
    uf_origem varchar(2),
    cfop varchar(5),
    aliq_icms numeric(15,4),
    reducao numeric(15,4),
    pfcp numeric(15,4),
    calcular_icms_efetivo char(1),
    cbenef varchar(10),
    aliq_icms_interna numeric(15,4),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table fis_figura (
    id_figura bigint primary key,
    cod_figura integer not null,
    cod_filial integer not null,
    desc_figura varchar(80),
    cst_venda varchar(2),
    aliq_pis numeric(15,4),
    aliq_cofins numeric(15,4),
    nat_rec varchar(3),
    cst_venda_suframa varchar(2),
    nat_rec_suf varchar(3),
    cst_dev_fornecedor varchar(2),
    cst_dev_cliente varchar(2),
    nat_rec_dev varchar(3),
    cst_compra_j varchar(2),
    aliq_cred_j_pis numeric(15,4),
    aliq_cred_j_cofins numeric(15,4),
    tp_cred_pj varchar(3),
    cst_compra_f varchar(2),
    aliq_cred_f_pis numeric(15,4),
    aliq_cred_f_cofins numeric(15,4),
    tp_cred_pf varchar(3),
    tp_cred_dev varchar(3),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1), data_ex date
);

create table cal_ibs_cbs (
    id_calc_ibs_cbs bigint primary key,
    cod_calc_ibs_cbs integer not null,
    cod_filial integer not null,
    desc_calc_ibs_cbs varchar(100),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1), data_ex date
);

create table cal_ibs_cbs_nfe (
    id_ibs_cbs_nfe bigint primary key,
    cod_ibs_cbs_nfe integer not null,
    id_calc_ibs_cbs bigint not null references cal_ibs_cbs,
    cod_filial integer not null,
    uf_origem varchar(2),
    uf_destino varchar(2),
    tipo varchar(30),
    id_sub_tipo integer,
    cst_ibs_cbs varchar(3),
    classtrib varchar(6),
    aliq_ibs_estadual numeric(15,4),
    reducao_ibs_estadual numeric(15,4),
    aliq_ibs_municipal numeric(15,4),
    reducao_ibs_municipal numeric(15,4),
    aliq_cbs numeric(15,4),
    reducao_cbs numeric(15,4),
    cstreg varchar(3),
    cclasstribreg varchar(6),
    paliqefetregibsuf numeric(15,4),
    paliqefetregibsmun numeric(15,4),
    paliqefetregcbs numeric(15,4),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table cal_ibs_cbs_nfce (
    id_ibs_cbs_nfce bigint primary key,
    cod_ibs_cbs_nfce integer not null,
    id_calc_ibs_cbs bigint not null references cal_ibs_cbs,
    cod_filial integer not null,
    tipo_documento varchar(4),
    uf_origem varchar(2),
    cst_ibs_cbs varchar(3),
    classtrib varchar(6),
    aliq_ibs_estadual numeric(15,4),
    reducao_ibs_estadual numeric(15,4),
    aliq_ibs_municipal numeric(15,4),
    reducao_ibs_municipal numeric(15,4),
    aliq_cbs numeric(15,4),
    reducao_cbs numeric(15,4),
    cstreg varchar(3),
    cclasstribreg varchar(6),
    paliqefetregibsuf numeric(15,4),
    paliqefetregibsmun numeric(15,4),
    paliqefetregcbs numeric(15,4),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table est_produto (
    id_produto bigint primary key,
    cod_produto integer not null,
    cod_filial integer not null,
    cod_barra varchar(20),
    desc_produto varchar(120),
    desc_pdv varchar(25),
    ncm varchar(10),
    cest varchar(9),
    unidade varchar(6),
    id_grupo bigint,
    id_subgrupo bigint,
    id_marca bigint,
    id_unidade bigint,
    id_local bigint,
    id_calc_icms bigint,
    id_figura bigint,
    id_calc_ibs_cbs bigint,
    id_tipo_produto integer,
    origem integer,
    cod_posse integer,
    data_cadastro date,
    inativo char(1),
    usa_rentabilidade char(1),
    usa_grade char(1),
    exp_balanca char(1),
    iat char(1),
    ippt char(1),
    usa_serial char(1),
    controla_lote char(1),
    fracao_tipo char(1),
    fracao_qtde numeric(15,4),
    markup numeric(15,4),
    preco_venda numeric(15,4),
    preco_custo numeric(15,4),
    preco_custo_medio numeric(15,4),
    preco_datasus numeric(15,4),
    preco_compra numeric(15,4),
    preco_compra_anterior numeric(15,4),
    preco_custo_anterior numeric(15,4),
    preco_venda_anterior numeric(15,4),
    preco_custo_medio_anterior numeric(15,4),
    custo_contabil numeric(15,4),
    comissao numeric(15,4),
    qtde_embalagem numeric(15,4),
    desconto numeric(15,4),
    peso_bruto numeric(15,4),
    peso_liquido numeric(15,4),
    est_minimo numeric(15,4),
    estoque_maximo numeric(15,4),
    ponto_reposicao numeric(15,4),
    dias_validade integer,
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1), data_ex date
);

create table est_produto_preco (
    id_pr_preco bigint primary key,
    cod_pr_preco integer not null,
    id_produto bigint not null references est_produto,
    cod_filial integer not null,
    preco_venda numeric(15,4),
    preco_venda_anterior numeric(15,4),
    preco_custo numeric(15,4),
    preco_custo_anterior numeric(15,4),
    preco_custo_medio numeric(15,4),
    preco_custo_medio_anterior numeric(15,4),
    preco_datasus numeric(15,4),
    preco_compra numeric(15,4),
    preco_compra_anterior numeric(15,4),
    markup numeric(15,4),
    markup_anterior numeric(15,4),
    custo_contabil numeric(15,4),
    custo_contabil_anterior numeric(15,4),
    cmv numeric(15,4),
    cmv_anterior numeric(15,4),
    margem_contribuicao numeric(15,4),
    margem_contribuicao_anterior numeric(15,4),
    comissao numeric(15,4),
    preco_diferenciado char(1),
    destaque char(1),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table est_estoque (
    id_estoque bigint primary key,
    cod_estoque integer not null,
    id_produto bigint not null references est_produto,
    id_local bigint not null references est_local_estoque,
    cod_filial integer not null,
    saldo_atual numeric(15,4),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);

create table est_produto_foto (
    id_foto bigint primary key,
    cod_foto integer not null,
    id_produto bigint not null references est_produto,
    cod_filial integer not null,
    desc_foto varchar(60),
    foto bytea,
    padrao char(1),
    data_in date, hora_in time, use_in varchar(120),
    data_al date, hora_al time, use_al varchar(120),
    sistema char(1), sit char(1)
);
