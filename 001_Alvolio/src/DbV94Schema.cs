/*
 * Creates osp, the set component table. Each row ties an order line okey and a set product scode
 * to a sequence number sn, with ksc as the component product and ss, osu and psu as quantities.
 * Because the key is (okey, scode, sn), one order line can list several components, for example sn
 * 1 and sn 2 under the same set scode.
 */
namespace Alvolio;

// DB v94 — 세트구성품(osp) 전용 DDL.
public static class DbV94Schema
{
    /// <summary>
    /// Appended to the MySQL CREATE TABLE ahead of its table COMMENT. Only the MySQL create is
    /// guarded by IF NOT EXISTS, so a second Access run fails on the existing table.
    /// </summary>
    const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    // ── MySQL ───────────────────────────────────────────────────────
    public static readonly string[] MySQL =
    {
        // 세트구성품
        "CREATE TABLE IF NOT EXISTS osp (" +
        "  okey varchar(25) NOT NULL DEFAULT '' COMMENT '주문품목번호'," +
        "  xkey varchar(20) COMMENT 'ord.xkey (박스분할용)'," +
        "  no1 int(6) DEFAULT '0' COMMENT 'ordbg.no1 (배송묶음번호 = osan.ock)'," +
        "  scode int(11) NOT NULL DEFAULT '0' COMMENT '세트상품코드'," +
        "  sn int(6) NOT NULL DEFAULT '0' COMMENT '순번'," +
        "  ksc int(11) DEFAULT '0' COMMENT '구성상품코드'," +
        "  ss decimal(18,3) DEFAULT '0.000' COMMENT '수량'," +
        "  osu decimal(18,3) COMMENT '수량',psu decimal(18,3) COMMENT '처리수량'," +
        "  bg varchar(255) COMMENT '비고',pck int(4) DEFAULT '0' COMMENT '처리여부'," +
        "  a_code int(4) DEFAULT '0',a_tm varchar(80) DEFAULT ''," +
        "  u_code int(4) DEFAULT '0',u_tm varchar(80) DEFAULT ''," +
        "  p_code int(4) DEFAULT '0',p_tm varchar(80) DEFAULT ''," +
        "  Primary Key(okey,scode,sn)) " + EG + " COMMENT = '세트구성품'"
    };

    // ── MS Access ───────────────────────────────────────────────────
    public static readonly string[] Mdb =
    {
        "CREATE TABLE osp (" +
        "  okey TEXT(25) NOT NULL, xkey TEXT(20), no1 INTEGER, scode INTEGER NOT NULL, sn INTEGER NOT NULL," +
        "  ksc INTEGER, ss DOUBLE, osu DOUBLE, psu DOUBLE," +
        "  bg TEXT(255), pck INTEGER," +
        "  a_code INTEGER, a_tm TEXT(80), u_code INTEGER, u_tm TEXT(80)," +
        "  p_code INTEGER, p_tm TEXT(80)," +
        "  CONSTRAINT pk_osp PRIMARY KEY (okey, scode, sn))"
    };
}
