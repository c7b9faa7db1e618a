/*
 * Provides the DDL that creates the printform catalog table in two dialects, MySQL and Jet SQL,
 * each as an ordered array of statements to run one after another.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alvolio;

/// <summary>
/// 인쇄양식 DDL (MySQL / MDB 공용)
/// </summary>
public static class PrintFormSchema
{
    /// <summary>
    /// Same table options as the suffix written inline in the MySQL statement.
    /// </summary>
    public const string Engine = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    public static readonly string[] MySQL =
    [
        "CREATE TABLE printform (" +
        "  pf_id      int(11)      NOT NULL AUTO_INCREMENT," +
        "  pf_name    varchar(60)  NOT NULL COMMENT '양식명'," +
        "  pf_type    varchar(20)  NOT NULL COMMENT '견적서/주문서/거래명세서'," +
        "  pf_default tinyint(1)   NOT NULL DEFAULT 0 COMMENT '기본양식(종류별1)'," +
        "  pf_paper   varchar(10)  NOT NULL DEFAULT 'A4' COMMENT '용지'," +
        "  pf_orient  varchar(10)  NOT NULL DEFAULT 'portrait' COMMENT '방향'," +
        "  pf_margin  varchar(40)  NOT NULL DEFAULT '8,8,8,8' COMMENT '여백top,right,bottom,left(mm)'," +
        "  pf_def     longtext     NULL     COMMENT '양식정의JSON'," +
        "  pf_memo    varchar(255) NULL     COMMENT '메모'," +
        "  pf_upd_tm  datetime     NULL     COMMENT '수정시각'," +
        "  PRIMARY KEY (pf_id)," +
        "  KEY ix_pf_type (pf_type, pf_default)) ENGINE=MyISAM DEFAULT CHARSET=utf8 COMMENT = '인쇄양식카탈로그'"
    ];

    /// <summary>
    /// The Jet SQL version has no defaults or column comments, so inserts must supply pf_default,
    /// pf_paper, pf_orient and pf_margin themselves. Its index is a separate statement that must
    /// run after the table exists. Neither version uses IF NOT EXISTS, so rerunning either one on
    /// an existing table fails.
    /// </summary>
    public static readonly string[] Mdb =
    [
        "CREATE TABLE printform (" +
        "  pf_id      COUNTER   CONSTRAINT PK_printform PRIMARY KEY," +
        "  pf_name    TEXT(60)  NOT NULL," +
        "  pf_type    TEXT(20)  NOT NULL," +
        "  pf_default BYTE      NOT NULL," +
        "  pf_paper   TEXT(10)  NOT NULL," +
        "  pf_orient  TEXT(10)  NOT NULL," +
        "  pf_margin  TEXT(40)  NOT NULL," +
        "  pf_def     MEMO," +
        "  pf_memo    TEXT(255)," +
        "  pf_upd_tm  DATETIME)",
        "CREATE INDEX ix_pf_type ON printform (pf_type, pf_default)"
    ];
}
