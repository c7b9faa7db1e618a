namespace Alvolio;

// v86: sang 패키지수량(pjsu), tsan 컨테이너정보(kcno/ixno/txno) 컬럼과 kcno 테이블 추가 DDL.
public static class DbV86Schema
{
    /// <summary>
    /// This is appended to the kcno CREATE so the table uses MyISAM with utf8.
    /// </summary>
    private const string EG = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// The AFTER clauses depend on order: ixno is placed after kcno and txno after ixno, so those
    /// columns must be added first. The pjsu UPDATE mainly matters on Access, where the new column
    /// has no default and existing rows would stay NULL. The kcno table shares its name with the
    /// new tsan column, but no link between them is enforced.
    /// </summary>
    public static readonly string[] MySQL = new string[] {
@"ALTER TABLE sang ADD pjsu int(8) DEFAULT '0' COMMENT '패키지수량' AFTER gc3",
@"UPDATE sang SET pjsu = 0",
@"ALTER TABLE tsan ADD kcno varchar(50) COMMENT '컨테이너번호' AFTER bg",
@"ALTER TABLE tsan ADD ixno varchar(150) COMMENT '입하처리번호' AFTER kcno",
@"ALTER TABLE tsan ADD txno varchar(150) COMMENT '출하처리번호' AFTER ixno",
// kcno 테이블은 a_code/a_tm/u_code/u_tm 컬럼 없이 생성한다.
@"CREATE TABLE IF NOT EXISTS kcno ( " +
 " kcno varchar(50) NOT NULL DEFAULT '' COMMENT '컨테이너번호', " +
 " kname varchar(100) COMMENT '컨테이너명', " +
 " kdg varchar(50) COMMENT '컨테이너등급', " +
 " ksj varchar(50) COMMENT '선적일', " +
 " kday varchar(10) COMMENT '입항일자', " +
 " idno VarChar(50) COMMENT '인증번호', " +
 " kck int(4) DEFAULT '0' COMMENT '0-미사,1-완료', " +
 " Primary Key(kcno)) "+EG+" COMMENT = '컨테이너번호'",
    };

    // Access(Jet) — ALTER TABLE sang ADD pjsu / UPDATE sang SET pjsu=0 / ALTER TABLE tsan ADD kcno;ixno;txno / CREATE TABLE kcno
    public static readonly string[] Mdb = new string[] {
"ALTER TABLE sang ADD COLUMN pjsu INTEGER",
"UPDATE sang SET pjsu = 0",
"ALTER TABLE tsan ADD COLUMN kcno TEXT(50)",
"ALTER TABLE tsan ADD COLUMN ixno TEXT(150)",
"ALTER TABLE tsan ADD COLUMN txno TEXT(150)",
"CREATE TABLE kcno (  kcno TEXT(50) NOT NULL, kname TEXT(100), kdg TEXT(50), ksj TEXT(50),  kday TEXT(10), idno TEXT(50), kck INTEGER,  CONSTRAINT pk_kcno PRIMARY KEY (kcno))",
    };
}
