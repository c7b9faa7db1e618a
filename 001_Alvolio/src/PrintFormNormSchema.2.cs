/*
 * Defines the normalized print-form layout for MySQL. Each form is one printform row, identified
 * both by pf_id and by the unique (pf_type, pf_code) pair. A form can have any number of
 * printform_item rows, split by area and numbered within each area. The statements are not run
 * here: DbV98Schema.BuildMySQL appends them to its list, and DbV100Schema reuses the Engine
 * constant.
 */
namespace Alvolio;

/// <summary>printform 정규화 스키마 (option B 선택)</summary>
public static class PrintFormNormSchema
{
    /// <summary>
    /// Engine and charset clause shared outside this class. DbV100Schema interpolates it into its
    /// dist_matrix and worker_gcode CREATEs, so a change here alters those tables too.
    /// </summary>
    public const string Engine = "ENGINE=MyISAM DEFAULT CHARSET=utf8";

    /// <summary>
    /// Items point at their form through (pf_type, pf_code), which uk_type_code keeps unique,
    /// rather than through pf_id. No foreign key is declared, and MyISAM would not enforce one.
    /// ix_form follows that same pair, then pi_area and pi_no, so one form's items can be read
    /// grouped by area and in sequence. Neither CREATE uses IF NOT EXISTS.
    /// </summary>
    public static readonly string[] MySQL = new[]
    {
        // printform 메타 (1행=1양식)
        $"""
        CREATE TABLE printform (
          pf_id    INT AUTO_INCREMENT PRIMARY KEY COMMENT '양식 PK',
          pf_type  CHAR(1)      NOT NULL COMMENT '양식종류: T=거래명세/K=견적/J=주문',
          pf_code  INT          NOT NULL COMMENT '양식 코드',
          pf_name  VARCHAR(100) NOT NULL COMMENT '양식 명칭',
          pf_mx    DECIMAL(6,2)          COMMENT '여백(좌측) mm',
          pf_my    DECIMAL(6,2)          COMMENT '여백(상단) mm',
          pf_ax    DECIMAL(6,2)          COMMENT '갑 X좌표',
          pf_ay    DECIMAL(6,2)          COMMENT '갑 Y좌표',
          pf_ac    INT                   COMMENT '갑 반복',
          pf_bx    DECIMAL(6,2)          COMMENT '을 X좌표',
          pf_by    DECIMAL(6,2)          COMMENT '을 Y좌표',
          pf_bc    INT                   COMMENT '을 반복',
          pf_hi    DECIMAL(6,2)          COMMENT '높이(반복높이)',
          pf_cx    INT                   COMMENT '갯수(사용,X)',
          pf_cy    INT                   COMMENT '갯수(반복,Y)',
          pf_ox    TINYINT               COMMENT '인쇄방향: 1=세로/2=가로',
          pf_df    TINYINT               COMMENT '기본설정: 1=기본양식',
          pf_dn    VARCHAR(100)          COMMENT '기본인쇄물 명',
          UNIQUE KEY uk_type_code (pf_type, pf_code)
        ) {Engine} COMMENT='인쇄양식 메타'
        """,

        // printform_item (area 별 N행)
        $"""
        CREATE TABLE printform_item (
          pi_id    INT AUTO_INCREMENT PRIMARY KEY COMMENT '아이템 PK',
          pf_type  CHAR(1)      NOT NULL COMMENT 'FK→printform.pf_type',
          pf_code  INT          NOT NULL COMMENT 'FK→printform.pf_code',
          pi_area  CHAR(2)      NOT NULL COMMENT '영역: A1/A2/B1/B2/B3/C1/C2',
          pi_no    INT                   COMMENT '영역 내 순번',
          pi_gu    TINYINT               COMMENT 'Gu코드: 91=line/92=box/90=image/94=SKIP/기타=bind|text',
          pi_txt   VARCHAR(255)          COMMENT '텍스트 내용',
          pi_xx    DECIMAL(6,2)          COMMENT '좌표 X mm',
          pi_yy    DECIMAL(6,2)          COMMENT '좌표 Y mm',
          pi_cnt   TINYINT               COMMENT '정렬(좌/중/우)',
          pi_fnt   VARCHAR(100)          COMMENT '폰트명',
          pi_sz    DECIMAL(6,2)          COMMENT '글자 크기 pt',
          pi_bold  TINYINT               COMMENT '굵기: 0=일반/1=Bold',
          pi_x2    DECIMAL(6,2)          COMMENT '종점 X (A1/A2/B1/C1/C2만)',
          pi_y2    DECIMAL(6,2)          COMMENT '종점 Y (위와 동일)',
          pi_wi    VARCHAR(100)          COMMENT 'With(B1전용, 박스폭텍스트)',
          pi_bs    VARCHAR(50)           COMMENT 'Box선굵기(B1전용)',
          pi_h     DECIMAL(6,2)          COMMENT '높이 mm',
          pi_w     DECIMAL(6,2)          COMMENT '폭 mm',
          INDEX ix_form (pf_type, pf_code, pi_area, pi_no)
        ) {Engine} COMMENT='인쇄양식 아이템'
        """,
    };
}
