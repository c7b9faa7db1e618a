/*
 * Positional records whose constructor parameters become init-only properties, so each row
 * compares by value and can be copied with with-expressions.
 */
namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// Mday is kept as text, so this record does no date parsing.
/// </summary>
public record OpsSerItem(
int Code    //代碼
, int No1 //項次
, string Mday    //訂單日
, string GereName
, string SegName
, string Jek    //活動說明
, string DamName //誰受理
, int Gu        //狀態
);

/// <summary>工作流備忘錄明細項目。</summary>
public record OpsMemoItem(
int Code    //代碼
, int No1 //項次
, int Gu        //處理狀態
, string Jek    //工作流程
, string Txt    //備忘錄內容
, string DnameName    //登錄人員
);

public record OpsSegCountItem(
string GCode  //型號
, string GName //品名
, int Count     //件數
);

/// <summary>전사 공지 (umemo code=0) 항목.</summary>
public record OpsNoticeItem(int No1, int Gu, string Jek, string Txt);
