/*
 * Reads and writes print layouts stored in two tables: printform header rows and printform_item
 * element rows, which are linked by the pf_type plus pf_code pair rather than by pf_id. The load
 * methods run parameterised SELECTs through CalrirenDB and map each DataRow with MapForm or
 * MapItem. The write methods send nullable numbers and empty strings as DBNull, and the mappers
 * turn NULL or empty text back into null. Each write that marks a form as default (PfDf 1) first
 * or afterwards resets pf_df to 0 on every other form of the same type. New codes and element
 * numbers come from MAX+1 helpers, and changing a form's code rewrites the code in both tables.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Alvolio;

namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// printform/printform_item 테이블에 대한 SELECT/INSERT/UPDATE/DELETE.
/// 모든 메서드는 async — UI 스레드를 블로킹하지 않는다.
/// ADO.NET(CalrirenDB) 사용 — Entity Framework 미사용.
/// </summary>
public static class PrintFormRepository
{
    // ── SELECT 쿼리 ──────────────────────────────────────────────

    private const string SqlFormCols = "pf_id,pf_type,pf_code,pf_name,pf_mx,pf_my,pf_ax,pf_ay,pf_ac,pf_bx,pf_by,pf_bc,pf_hi,pf_cx,pf_cy,pf_ox,pf_df,pf_dn";
    /// <summary>
    /// MapForm and MapItem read columns by name, so the order in these two lists does not matter.
    /// Every column the mappers read must be listed here, though, or the DataRow indexer throws
    /// when it cannot find the column.
    /// </summary>
    private const string SqlItemCols = "pi_id,pf_type,pf_code,pi_area,pi_no,pi_gu,pi_txt,pi_xx,pi_yy,pi_cnt,pi_fnt,pi_sz,pi_bold,pi_x2,pi_y2,pi_wi,pi_bs,pi_h,pi_w";

    // ── Load ──────────────────────────────────────────────────────

    /// <summary>폼 1건 + 요소 전체 로드.</summary>
    public static async Task<PrintForm?> LoadAsync(string pfType, int pfCode)
    {
        // Finds the header by type and code. LIMIT 1 takes the first match if several rows share
        // the pair.
        var dt = await CalrirenDB.DtAsync(
            $"SELECT {SqlFormCols} FROM printform WHERE pf_type=@t AND pf_code=@c LIMIT 1",
            ("@t", pfType), ("@c", pfCode));

        // When there is no header the method returns null without running the element query.
        if (dt.Rows.Count == 0) return null;
        var form = MapForm(dt.Rows[0]);

        // Elements are matched on the same type and code pair, not on pf_id. They are ordered by
        // area and then by number, so form.Items keeps that order after the loop appends them.
        var dtItems = await CalrirenDB.DtAsync(
            $"SELECT {SqlItemCols} FROM printform_item WHERE pf_type=@t AND pf_code=@c ORDER BY pi_area, pi_no",
            ("@t", pfType), ("@c", pfCode));
        foreach (DataRow r in dtItems.Rows)
            form.Items.Add(MapItem(r));

        return form;
    }

    /// <summary>특정 pfType의 폼 메타 전체 (드롭다운 목록용).</summary>
    public static async Task<List<PrintForm>> LoadListAsync(string pfType)
    {
        // Returns header rows only, ordered by code, and loads no elements. When the type has no
        // forms the result is an empty list, not null.
        var dt = await CalrirenDB.DtAsync(
            $"SELECT {SqlFormCols} FROM printform WHERE pf_type=@t ORDER BY pf_code",
            ("@t", pfType));
        var list = new List<PrintForm>();
        foreach (DataRow r in dt.Rows) list.Add(MapForm(r));
        return list;
    }

    /// <summary>기본양식 1건 로드.</summary>
    public static async Task<PrintForm?> LoadDefaultAsync(string pfType)
    {
        // Takes two steps: it reads only the code of the first row flagged pf_df=1, then reloads
        // that form and its elements through LoadAsync. It returns null when the type has no
        // default form.
        var dt = await CalrirenDB.DtAsync(
            "SELECT pf_code FROM printform WHERE pf_type=@t AND pf_df=1 LIMIT 1",
            ("@t", pfType));
        if (dt.Rows.Count == 0) return null;
        int code = Calriren.CalrirenInt(dt.Rows[0]["pf_code"]);
        // If the row is deleted between the two queries, LoadAsync finds nothing and returns null.
        return await LoadAsync(pfType, code);
    }

    /// <summary>신규 pfCode: 해당 type의 MAX(pf_code)+1.</summary>
    public static async Task<int> GetNextPfCodeAsync(string pfType)
    {
        // COALESCE turns an empty set into 0, so the first code for a type is 1. Gaps are not
        // reused: with codes 1, 2 and 5 the result is 6.
        var dt = await CalrirenDB.DtAsync(
            "SELECT COALESCE(MAX(pf_code),0)+1 AS next_code FROM printform WHERE pf_type=@t",
            ("@t", pfType));
        // An aggregate without GROUP BY returns exactly one row even when no rows match, so
        // Rows[0] always exists here.
        return Calriren.CalrirenInt(dt.Rows[0]["next_code"]);
    }

    // ── Insert ────────────────────────────────────────────────────

    /// <summary>폼 1건 INSERT. pf_id는 MySQL AUTO_INCREMENT로 자동 생성.</summary>
    public static async Task<PrintForm> InsertFormAsync(PrintForm form)
    {
        // The column list leaves out pf_id, which the database assigns. An empty or null PfDn is
        // stored as NULL, and MapForm maps that back to null.
        await CalrirenDB.ExecuteAsync(
            """
            INSERT INTO printform (pf_type,pf_code,pf_name,pf_mx,pf_my,pf_ax,pf_ay,pf_ac,pf_bx,pf_by,pf_bc,pf_hi,pf_cx,pf_cy,pf_ox,pf_df,pf_dn)
            VALUES (@type,@code,@name,@mx,@my,@ax,@ay,@ac,@bx,@by,@bc,@hi,@cx,@cy,@ox,@df,@dn)
            """,
            ("@type", form.PfType), ("@code", form.PfCode), ("@name", form.PfName),
            ("@mx", form.PfMx), ("@my", form.PfMy), ("@ax", form.PfAx), ("@ay", form.PfAy), ("@ac", form.PfAc),
            ("@bx", form.PfBx), ("@by", form.PfBy), ("@bc", form.PfBc),
            ("@hi", form.PfHi), ("@cx", form.PfCx), ("@cy", form.PfCy), ("@ox", form.PfOx),
            ("@df", form.PfDf), ("@dn", string.IsNullOrEmpty(form.PfDn) ? System.DBNull.Value : (object)form.PfDn));

        // 삽입 후 pf_id 회수 — 같은 type+code로 조회.
        var dt = await CalrirenDB.DtAsync(
            "SELECT pf_id FROM printform WHERE pf_type=@t AND pf_code=@c LIMIT 1",
            ("@t", form.PfType), ("@c", form.PfCode));
        // The header was just written under this type and code, so a missing row means the lookup
        // could not see it; the method stops before inserting any elements.
        if (dt.Rows.Count == 0) throw new System.InvalidOperationException("printform INSERT 후 pf_id 조회 실패");
        // PfId is written back onto the caller's object. The default-flag reset below uses it to
        // exclude this form.
        form.PfId = Calriren.CalrirenInt(dt.Rows[0]["pf_id"]);

        // 요소 일괄 INSERT
        try
        {
            // Each element is stored under the form's PfType and PfCode, whatever the element's
            // own PfType and PfCode hold. Unlike InsertItemAsync, this loop does not fill in PiId
            // on the element objects.
            foreach (var it in form.Items)
            {
                await CalrirenDB.ExecuteAsync(
                    """
                    INSERT INTO printform_item (pf_type,pf_code,pi_area,pi_no,pi_gu,pi_txt,pi_xx,pi_yy,pi_cnt,pi_fnt,pi_sz,pi_bold,pi_x2,pi_y2,pi_wi,pi_bs,pi_h,pi_w)
                    VALUES (@type,@code,@area,@no,@gu,@txt,@xx,@yy,@cnt,@fnt,@sz,@bold,@x2,@y2,@wi,@bs,@h,@w)
                    """,
                    ("@type", form.PfType), ("@code", form.PfCode),
                    ("@area", it.PiArea), ("@no", it.PiNo.HasValue ? (object)it.PiNo.Value : System.DBNull.Value),
                    ("@gu", it.PiGu), ("@txt", !string.IsNullOrEmpty(it.PiTxt) ? (object)it.PiTxt : System.DBNull.Value),
                    ("@xx", it.PiXx), ("@yy", it.PiYy), ("@cnt", it.PiCnt),
                    ("@fnt", !string.IsNullOrEmpty(it.PiFnt) ? (object)it.PiFnt : System.DBNull.Value),
                    ("@sz", it.PiSz), ("@bold", it.PiBold),
                    ("@x2", it.PiX2.HasValue ? (object)it.PiX2.Value : System.DBNull.Value),
                    ("@y2", it.PiY2.HasValue ? (object)it.PiY2.Value : System.DBNull.Value),
                    ("@wi", !string.IsNullOrEmpty(it.PiWi) ? (object)it.PiWi : System.DBNull.Value),
                    ("@bs", !string.IsNullOrEmpty(it.PiBs) ? (object)it.PiBs : System.DBNull.Value),
                    ("@h", it.PiH.HasValue ? (object)it.PiH.Value : System.DBNull.Value),
                    ("@w", it.PiW.HasValue ? (object)it.PiW.Value : System.DBNull.Value));
            }
        }
        catch
        {
            // 보상 롤백 — form/items 상호 정합성 보장 (best-effort).
            await CalrirenDB.ExecuteAsync("DELETE FROM printform WHERE pf_type=@t AND pf_code=@c", ("@t", form.PfType), ("@c", form.PfCode));
            // After the header is removed, this deletes any elements already inserted under the
            // pair. The bare throw then passes the original exception to the caller; if either
            // DELETE throws instead, that newer exception propagates.
            await CalrirenDB.ExecuteAsync("DELETE FROM printform_item WHERE pf_type=@t AND pf_code=@c", ("@t", form.PfType), ("@c", form.PfCode));
            throw;
        }

        // 기본양식 지정 시 같은 type의 다른 폼 기본양식 해제.
        if (form.PfDf == 1)
        {
            // Runs only after every element has been inserted. It excludes this form by pf_id, so
            // the new form keeps its flag. For example, if form id 3 was the default and new form
            // id 7 has PfDf 1, row 3 ends with pf_df 0.
            await CalrirenDB.ExecuteAsync(
                "UPDATE printform SET pf_df=0 WHERE pf_type=@t AND pf_id<>@id",
                ("@t", form.PfType), ("@id", form.PfId));
        }

        // Returns the same instance that was passed in, now with PfId filled in.
        return form;
    }

    // ── Update ────────────────────────────────────────────────────

    /// <summary>폼 메타 UPDATE.</summary>
    public static async Task UpdateMetaAsync(PrintForm form)
    {
        // 기본양식 지정 시 같은 type의 다른 폼 기본양식 해제.
        if (form.PfDf == 1)
        {
            // Clears the flag on the other forms before this row is written. It matches by PfType,
            // so form.PfType must be the form's stored type.
            await CalrirenDB.ExecuteAsync(
                "UPDATE printform SET pf_df=0 WHERE pf_type=@t AND pf_id<>@id",
                ("@t", form.PfType), ("@id", form.PfId));
        }

        // The row is matched by pf_id, so PfId must come from a loaded row. pf_type and pf_code
        // are not written, and the elements are left untouched; changing the code goes through
        // UpdateMetaWithCodeChangeAsync.
        await CalrirenDB.ExecuteAsync(
            """
            UPDATE printform SET pf_name=@name,pf_ax=@ax,pf_ay=@ay,pf_ac=@ac,pf_bx=@bx,pf_by=@by,pf_bc=@bc,
                pf_mx=@mx,pf_my=@my,pf_hi=@hi,pf_cx=@cx,pf_cy=@cy,pf_ox=@ox,pf_df=@df,pf_dn=@dn
            WHERE pf_id=@id
            """,
            ("@name", form.PfName), ("@ax", form.PfAx), ("@ay", form.PfAy), ("@ac", form.PfAc),
            ("@bx", form.PfBx), ("@by", form.PfBy), ("@bc", form.PfBc),
            ("@mx", form.PfMx), ("@my", form.PfMy), ("@hi", form.PfHi),
            ("@cx", form.PfCx), ("@cy", form.PfCy), ("@ox", form.PfOx),
            ("@df", form.PfDf), ("@dn", string.IsNullOrEmpty(form.PfDn) ? System.DBNull.Value : (object)form.PfDn),
            ("@id", form.PfId));
    }

    // ── Delete / Code Change ─────────────────────────────────────

    /// <summary>폼 1건 + 요소 삭제.</summary>
    public static async Task DeleteFormAsync(string pfType, int pfCode)
    {
        // 기본양식(pf_df=1) 삭제 금지.
        var dt = await CalrirenDB.DtAsync(
            "SELECT pf_df FROM printform WHERE pf_type=@t AND pf_code=@c LIMIT 1",
            ("@t", pfType), ("@c", pfCode));
        // An unknown type and code pair returns quietly without raising an error.
        if (dt.Rows.Count == 0) return;
        // A default form is refused. The flag has to be given to another form of the type first,
        // for example by saving that form with PfDf 1, which resets this one to 0.
        if (Calriren.CalrirenInt(dt.Rows[0]["pf_df"]) == 1)
            throw new System.InvalidOperationException("기본양식은 삭제할 수 없습니다.");

        // 요소 먼저 삭제 후 폼 삭제.
        await CalrirenDB.ExecuteAsync(
            "DELETE FROM printform_item WHERE pf_type=@t AND pf_code=@c",
            ("@t", pfType), ("@c", pfCode));
        // Deletes the header only after its elements have been deleted.
        await CalrirenDB.ExecuteAsync(
            "DELETE FROM printform WHERE pf_type=@t AND pf_code=@c",
            ("@t", pfType), ("@c", pfCode));
    }

    /// <summary>폼 메타 + 코드 변경: printform + printform_item 일괄 갱신.</summary>
    public static async Task UpdateMetaWithCodeChangeAsync(
        string pfType, int oldCode, int newCode, PrintForm meta)
    {
        // Codes must be 1 or higher, matching the numbering from GetNextPfCodeAsync. A value of 0
        // or less throws before any query runs.
        if (newCode <= 0) throw new System.ArgumentException("코드는 1 이상이어야 합니다.");
        // The duplicate check runs only when the code changes, because when it stays the same the
        // query would find the form's own row.
        if (newCode != oldCode)
        {
            // 중복 코드 체크
            var dupDt = await CalrirenDB.DtAsync(
                "SELECT 1 FROM printform WHERE pf_type=@t AND pf_code=@new LIMIT 1",
                ("@t", pfType), ("@new", newCode));
            // A duplicate throws before anything is written, so neither table changes.
            if (dupDt.Rows.Count > 0)
                throw new System.InvalidOperationException($"코드 {newCode}는 이미 사용 중입니다.");
        }

        // 기본양식 지정 해제 (다른 폼)
        if (meta.PfDf == 1)
        {
            // Uses the pfType argument together with meta.PfId, so the two must describe the same
            // form.
            await CalrirenDB.ExecuteAsync(
                "UPDATE printform SET pf_df=0 WHERE pf_type=@t AND pf_id<>@id",
                ("@t", pfType), ("@id", meta.PfId));
        }

        // 폼 메타 + 코드 UPDATE
        await CalrirenDB.ExecuteAsync(
            """
            UPDATE printform SET pf_code=@new,pf_name=@name,pf_ax=@ax,pf_ay=@ay,pf_ac=@ac,pf_bx=@bx,pf_by=@by,pf_bc=@bc,
                pf_mx=@mx,pf_my=@my,pf_hi=@hi,pf_cx=@cx,pf_cy=@cy,pf_ox=@ox,pf_df=@df,pf_dn=@dn
            WHERE pf_id=@id
            """,
            ("@new", newCode), ("@name", meta.PfName), ("@ax", meta.PfAx), ("@ay", meta.PfAy), ("@ac", meta.PfAc),
            ("@bx", meta.PfBx), ("@by", meta.PfBy), ("@bc", meta.PfBc),
            ("@mx", meta.PfMx), ("@my", meta.PfMy), ("@hi", meta.PfHi),
            ("@cx", meta.PfCx), ("@cy", meta.PfCy), ("@ox", meta.PfOx),
            ("@df", meta.PfDf), ("@dn", string.IsNullOrEmpty(meta.PfDn) ? System.DBNull.Value : (object)meta.PfDn),
            ("@id", meta.PfId));

        // 하위 요소의 pf_code도 함께 갱신.
        if (newCode != oldCode)
        {
            // Moves the elements from the old code to the new one after the header has moved. For
            // example, with old code 3 and new code 8, the header gets 8 and then every element of
            // this type with code 3 gets 8. This step is skipped when the codes are equal.
            await CalrirenDB.ExecuteAsync(
                "UPDATE printform_item SET pf_code=@new WHERE pf_type=@t AND pf_code=@old",
                ("@t", pfType), ("@new", newCode), ("@old", oldCode));
        }
    }

    // ── Item CRUD ─────────────────────────────────────────────────

    /// <summary>요소 1건 INSERT. pi_id는 AUTO_INCREMENT로 자동 생성.</summary>
    public static async Task<PrintFormItem> InsertItemAsync(PrintFormItem it)
    {
        // Uses the element's own PfType and PfCode, so the caller must set them. The INSERT and
        // SELECT LAST_INSERT_ID() run as one command, so the new id comes back in the DataTable
        // that the SELECT returns.
        var dt = await CalrirenDB.DtAsync(
            """
            INSERT INTO printform_item (pf_type,pf_code,pi_area,pi_no,pi_gu,pi_txt,pi_xx,pi_yy,pi_cnt,pi_fnt,pi_sz,pi_bold,pi_x2,pi_y2,pi_wi,pi_bs,pi_h,pi_w)
            VALUES (@type,@code,@area,@no,@gu,@txt,@xx,@yy,@cnt,@fnt,@sz,@bold,@x2,@y2,@wi,@bs,@h,@w);
            SELECT LAST_INSERT_ID() AS pi_id
            """,
            ("@type", it.PfType), ("@code", it.PfCode),
            ("@area", it.PiArea), ("@no", it.PiNo.HasValue ? (object)it.PiNo.Value : System.DBNull.Value),
            ("@gu", it.PiGu), ("@txt", !string.IsNullOrEmpty(it.PiTxt) ? (object)it.PiTxt : System.DBNull.Value),
            ("@xx", it.PiXx), ("@yy", it.PiYy), ("@cnt", it.PiCnt),
            ("@fnt", !string.IsNullOrEmpty(it.PiFnt) ? (object)it.PiFnt : System.DBNull.Value),
            ("@sz", it.PiSz), ("@bold", it.PiBold),
            ("@x2", it.PiX2.HasValue ? (object)it.PiX2.Value : System.DBNull.Value),
            ("@y2", it.PiY2.HasValue ? (object)it.PiY2.Value : System.DBNull.Value),
            ("@wi", !string.IsNullOrEmpty(it.PiWi) ? (object)it.PiWi : System.DBNull.Value),
            ("@bs", !string.IsNullOrEmpty(it.PiBs) ? (object)it.PiBs : System.DBNull.Value),
            ("@h", it.PiH.HasValue ? (object)it.PiH.Value : System.DBNull.Value),
            ("@w", it.PiW.HasValue ? (object)it.PiW.Value : System.DBNull.Value));

        // 삽입 후 pi_id 회수 (LAST_INSERT_ID).
        // LAST_INSERT_ID() is per connection in MySQL and CalrirenDB opens a new connection per call,
        // so it is selected in the same command as the INSERT.
        it.PiId = Calriren.CalrirenInt(dt.Rows[0]["pi_id"]);
        // Returns the same instance with PiId set, so it can be passed to UpdateItemAsync or
        // DeleteItemAsync.
        return it;
    }

    /// <summary>요소 1건 UPDATE.</summary>
    public static async Task UpdateItemAsync(PrintFormItem it)
    {
        // The element is matched by pi_id. pf_type and pf_code are not written, so this method
        // cannot move an element to another form. Null numbers and empty strings are written as
        // NULL.
        await CalrirenDB.ExecuteAsync(
            """
            UPDATE printform_item SET pi_area=@area,pi_no=@no,pi_gu=@gu,pi_txt=@txt,pi_xx=@xx,pi_yy=@yy,pi_cnt=@cnt,
                pi_fnt=@fnt,pi_sz=@sz,pi_bold=@bold,pi_x2=@x2,pi_y2=@y2,pi_wi=@wi,pi_bs=@bs,pi_h=@h,pi_w=@w
            WHERE pi_id=@id
            """,
            ("@area", it.PiArea), ("@no", it.PiNo.HasValue ? (object)it.PiNo.Value : System.DBNull.Value),
            ("@gu", it.PiGu), ("@txt", !string.IsNullOrEmpty(it.PiTxt) ? (object)it.PiTxt : System.DBNull.Value),
            ("@xx", it.PiXx), ("@yy", it.PiYy), ("@cnt", it.PiCnt),
            ("@fnt", !string.IsNullOrEmpty(it.PiFnt) ? (object)it.PiFnt : System.DBNull.Value),
            ("@sz", it.PiSz), ("@bold", it.PiBold),
            ("@x2", it.PiX2.HasValue ? (object)it.PiX2.Value : System.DBNull.Value),
            ("@y2", it.PiY2.HasValue ? (object)it.PiY2.Value : System.DBNull.Value),
            ("@wi", !string.IsNullOrEmpty(it.PiWi) ? (object)it.PiWi : System.DBNull.Value),
            ("@bs", !string.IsNullOrEmpty(it.PiBs) ? (object)it.PiBs : System.DBNull.Value),
            ("@h", it.PiH.HasValue ? (object)it.PiH.Value : System.DBNull.Value),
            ("@w", it.PiW.HasValue ? (object)it.PiW.Value : System.DBNull.Value),
            ("@id", it.PiId));
    }

    /// <summary>요소 1건 DELETE.</summary>
    public static async Task DeleteItemAsync(int piId)
    {
        // Deletes only the one element. An id with no matching row matches nothing in the DELETE.
        await CalrirenDB.ExecuteAsync("DELETE FROM printform_item WHERE pi_id=@id", ("@id", piId));
    }

    /// <summary>신규 요소 번호: 해당 pfType/pfCode/area의 MAX(pi_no)+1.</summary>
    public static async Task<int> GetNextPiNoAsync(string pfType, int pfCode, string area)
    {
        // Numbering is kept separately for each type, code and area. MAX ignores NULL pi_no
        // values: with values 1, 2 and NULL the result is 3, and an area with no elements gives 1.
        var dt = await CalrirenDB.DtAsync(
            "SELECT COALESCE(MAX(pi_no),0)+1 AS next_no FROM printform_item WHERE pf_type=@t AND pf_code=@c AND pi_area=@a",
            ("@t", pfType), ("@c", pfCode), ("@a", area));
        // The aggregate returns a single row, so Rows[0] is present even for an empty area.
        return Calriren.CalrirenInt(dt.Rows[0]["next_no"]);
    }

    // ── 데이터 매핑 ───────────────────────────────────────────────

    private static PrintForm MapForm(DataRow r) => new()
    {
        PfId = Calriren.CalrirenInt(r["pf_id"]),
        PfType = Calriren.CalrirenNull(r["pf_type"])!,
        PfCode = Calriren.CalrirenInt(r["pf_code"]),
        PfName = Calriren.CalrirenNull(r["pf_name"]),
        PfMx = Calriren.CalrirenDec(r["pf_mx"]), PfMy = Calriren.CalrirenDec(r["pf_my"]),
        PfAx = Calriren.CalrirenDec(r["pf_ax"]), PfAy = Calriren.CalrirenDec(r["pf_ay"]), PfAc = Calriren.CalrirenInt(r["pf_ac"]),
        PfBx = Calriren.CalrirenDec(r["pf_bx"]), PfBy = Calriren.CalrirenDec(r["pf_by"]), PfBc = Calriren.CalrirenInt(r["pf_bc"]),
        PfHi = Calriren.CalrirenDec(r["pf_hi"]),
        PfCx = Calriren.CalrirenInt(r["pf_cx"]), PfCy = Calriren.CalrirenInt(r["pf_cy"]),
        PfOx = (byte)Calriren.CalrirenInt(r["pf_ox"]),
        PfDf = (byte)Calriren.CalrirenInt(r["pf_df"]),
        PfDn = (string.IsNullOrEmpty(Calriren.CalrirenNull(r["pf_dn"])) ? null : (string?)Calriren.CalrirenNull(r["pf_dn"])),
    };

    /// <summary>
    /// For nullable numeric columns the code checks IsDBNull first, so a database NULL becomes null
    /// rather than a converted value. Text columns that are NULL or empty both become null. PfType
    /// and PiArea are marked non-null with !, and nothing here checks that.
    /// </summary>
    private static PrintFormItem MapItem(DataRow r) => new()
    {
        PiId = Calriren.CalrirenInt(r["pi_id"]),
        PfType = Calriren.CalrirenNull(r["pf_type"])!,
        PfCode = Calriren.CalrirenInt(r["pf_code"]),
        PiArea = Calriren.CalrirenNull(r["pi_area"])!,
        PiNo = !System.Convert.IsDBNull(r["pi_no"]) ? (int?)Calriren.CalrirenInt(r["pi_no"]) : null,
        PiGu = (byte)Calriren.CalrirenInt(r["pi_gu"]),
        PiTxt = (string.IsNullOrEmpty(Calriren.CalrirenNull(r["pi_txt"])) ? null : (string?)Calriren.CalrirenNull(r["pi_txt"])),
        PiXx = Calriren.CalrirenDec(r["pi_xx"]), PiYy = Calriren.CalrirenDec(r["pi_yy"]),
        PiCnt = (byte)Calriren.CalrirenInt(r["pi_cnt"]),
        PiFnt = (string.IsNullOrEmpty(Calriren.CalrirenNull(r["pi_fnt"])) ? null : (string?)Calriren.CalrirenNull(r["pi_fnt"])),
        PiSz = Calriren.CalrirenDec(r["pi_sz"]), PiBold = (byte)Calriren.CalrirenInt(r["pi_bold"]),
        PiX2 = !System.Convert.IsDBNull(r["pi_x2"]) ? (decimal?)Calriren.CalrirenDec(r["pi_x2"]) : null,
        PiY2 = !System.Convert.IsDBNull(r["pi_y2"]) ? (decimal?)Calriren.CalrirenDec(r["pi_y2"]) : null,
        PiWi = (string.IsNullOrEmpty(Calriren.CalrirenNull(r["pi_wi"])) ? null : (string?)Calriren.CalrirenNull(r["pi_wi"])),
        PiBs = (string.IsNullOrEmpty(Calriren.CalrirenNull(r["pi_bs"])) ? null : (string?)Calriren.CalrirenNull(r["pi_bs"])),
        PiH = !System.Convert.IsDBNull(r["pi_h"]) ? (decimal?)Calriren.CalrirenDec(r["pi_h"]) : null,
        PiW = !System.Convert.IsDBNull(r["pi_w"]) ? (decimal?)Calriren.CalrirenDec(r["pi_w"]) : null,
    };
}
