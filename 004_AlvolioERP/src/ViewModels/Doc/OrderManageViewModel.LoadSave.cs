/*
 * Loads one order, selected by Xkey, from the ord, mtig, osan, ordbg and osp tables into this view
 * model's properties and collections. It saves the order back by building a delimited text packet
 * and sending it over TCP, not by writing to the database. Each Load method clears and refills one
 * collection. LoadOspsAsync groups shipment rows by no1 and appends a summary row per group, which
 * BuildSummaryAsync prices from fee tables. SaveAsync validates, checks permissions and assigns a
 * key, then SaveViaTcpAsync sends the packet and waits on _pendingTcs, which OnTcpPacket completes
 * when a matching ORD reply arrives. The flags set during loading (IsEditMode, _iObgChg,
 * _iObnoChg, _pendingOspRows) decide whether packet sections are inserts or updates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc
{
    /// <summary>주문배송관리 ViewModel</summary>
    public partial class OrderManageViewModel : ObservableObject
    {
        // ====================== 로드 ======================

        private async Task LoadOrdAsync()
        {
            // The order row is joined to gere only to fetch the display name; a missing gere row
            // leaves gname null.
            var dt = await CalrirenDB.DtAsync(
                @"SELECT A.*, G.name AS gname
                  FROM ord A
                  LEFT JOIN gere G ON A.code = G.code
                  WHERE A.xkey=@x", ("@x", Xkey));

            // With no matching order, the method returns without touching any property.
            if (dt.Rows.Count == 0) return;
            var r = dt.Rows[0];

            Jdate  = Calriren.CalrirenNull(r["jdate"]);
            Kdate  = Calriren.CalrirenNull(r["kdate"]);
            // Only a stored 1 counts as true; any other value, including null converted to 0,
            // gives false.
            IsPaid = Calriren.CalrirenInt(r["oigub"]) == 1;
            IsMtig = Calriren.CalrirenInt(r["mgu"]) == 1;
            Jname  = Calriren.CalrirenNull(r["jname"]);
            Jtel   = Calriren.CalrirenNull(r["jtel"]);
            Bname  = Calriren.CalrirenNull(r["bname"]);
            Btel   = Calriren.CalrirenNull(r["btel"]);
            Bzip   = Calriren.CalrirenNull(r["bzip"]);
            Bjuso  = Calriren.CalrirenNull(r["bjuso"]);
            Bmsg   = Calriren.CalrirenNull(r["bmsg"]);
            Bno    = Calriren.CalrirenNull(r["bno"]);
            GereCode = Calriren.CalrirenInt(r["code"]);
            GereName = Calriren.CalrirenNull(r["gname"]);
            PackerCode = Calriren.CalrirenNull(r["p_code"]);
            Osg    = Calriren.CalrirenDec(r["osg"]);
            Obg1   = Calriren.CalrirenDec(r["obg1"]);
            Obg2   = Calriren.CalrirenDec(r["obg2"]);
            Oig    = Calriren.CalrirenDec(r["oig"]);
            Hg     = Calriren.CalrirenDec(r["hg"]);
            Bigo   = Calriren.CalrirenNull(r["bigo"]);

            int gu = Calriren.CalrirenInt(r["gu"]);
            // An unknown code falls back to the first list entry, so OrderStates and ShipKinds are
            // assumed to hold at least one item.
            SelectedOrderState = OrderStates.FirstOrDefault(o => o.Code == gu) ?? OrderStates[0];
            int bgu = Calriren.CalrirenInt(r["bgu"]);
            SelectedShipKind = ShipKinds.FirstOrDefault(s => s.Code == bgu) ?? ShipKinds[0];

            // The o_* fields are read inside an empty catch, so a missing column or a failed
            // conversion stops the reads silently. Fields assigned before the failure keep their
            // new values, and IsLossPanelOpen is then left unset.
            try
            {
                OXkey = Calriren.CalrirenNull(r["o_xkey"]);
                OPcode = Calriren.CalrirenNull(r["o_pcode"]);
                OSgu = Calriren.CalrirenInt(r["o_sgu"]);
                OSgem = Calriren.CalrirenDec(r["o_sgem"]);
                OBgem = Calriren.CalrirenDec(r["o_bgem"]);
                IsLossPanelOpen = !string.IsNullOrEmpty(OXkey);
            }
            catch { }
        }

        private async Task LoadMtigsAsync()
        {
            // The list is emptied before the query, so a failed load leaves it empty and the error
            // is shown in StatusText.
            Mtigs.Clear();
            try
            {
                // Rows are ordered by mday, then no1, so the list reads chronologically within
                // each day.
                var dt = await CalrirenDB.DtAsync(
                    @"SELECT M.mday, M.no1, G.name, G.tel, M.gs, M.vat, M.igub, M.ig, M.dcg, M.hms2, M.bigo
                      FROM mtig M
                      LEFT JOIN gere G ON M.code = G.code
                      WHERE xkey=@x ORDER BY M.mday, M.no1", ("@x", Xkey));
                foreach (DataRow r in dt.Rows)
                    Mtigs.Add(new MtigBriefItem
                    {
                        Mday    = Calriren.CalrirenNull(r["mday"]),
                        No1     = Calriren.CalrirenInt(r["no1"]),
                        Name    = Calriren.CalrirenNull(r["name"]),
                        Tel     = Calriren.CalrirenNull(r["tel"]),
                        Gs      = Calriren.CalrirenDec(r["gs"]),
                        Vat     = Calriren.CalrirenDec(r["vat"]),
                        Igub    = Calriren.CalrirenInt(r["igub"]),
                        Ig      = Calriren.CalrirenDec(r["ig"]),
                        Dcg     = Calriren.CalrirenDec(r["dcg"]),
                        Hms2    = Calriren.CalrirenDec(r["hms2"]),
                        Bigo    = Calriren.CalrirenNull(r["bigo"]),
                    });
            }
            catch (Exception ex) { StatusText = $"❌ 매출전표 로드 오류: {ex.Message}"; }
        }

        private async Task LoadOsansAsync()
        {
            // The suppression flag is raised for the whole refill and lowered in finally, even
            // when the query throws.
            _suppressOsanModified = true;
            try
            {
            // This method has no catch, so a query failure propagates to the caller and the
            // HasProductModified reset below is skipped.
            Osans.Clear();
            var dt = await CalrirenDB.DtAsync(
                @"SELECT T.*, S.sname, S.kug, S.unit, S.gc1, C.cjg
                  FROM (osan T LEFT JOIN sang S ON T.scode = S.scode)
                       LEFT JOIN sangc C ON T.scode = C.scode AND T.cno = C.cno
                  WHERE T.xkey=@x ORDER BY T.okey", ("@x", Xkey));
            foreach (DataRow r in dt.Rows)
            {
                // A stored cno of 0 is shown as 1, and an scode of 0 or less becomes null, which
                // BuildSavePacket later writes as the literal Null.
                Osans.Add(new OsanItem
                {
                    Sg1   = Calriren.CalrirenNull(r["sg1"]),
                    Ock   = Calriren.CalrirenInt(r["ock"]),
                    Cno   = Calriren.CalrirenInt(r["cno"]) == 0 ? 1 : Calriren.CalrirenInt(r["cno"]),
                    SName = Calriren.CalrirenNull(r["sname"]),
                    Kug   = Calriren.CalrirenNull(r["kug"]),
                    Unit  = Calriren.CalrirenNull(r["unit"]),
                    Cjg   = Calriren.CalrirenDec(r["cjg"]),
                    Osu   = Calriren.CalrirenDec(r["osu"]),
                    Otg   = Calriren.CalrirenDec(r["otg"]),
                    Otgem = Calriren.CalrirenDec(r["otgem"]),
                    Scode = Calriren.CalrirenInt(r["scode"]) > 0 ? Calriren.CalrirenInt(r["scode"]) : null,
                    Osna  = Calriren.CalrirenNull(r["osna"]),
                    Osku  = Calriren.CalrirenNull(r["osku"]),
                    Okey  = Calriren.CalrirenNull(r["okey"]),
                    Osc   = Calriren.CalrirenNull(r["osc"]),
                    Obno  = Calriren.CalrirenNull(r["obno"]),
                    Bigo  = Calriren.CalrirenNull(r["bigo"]),
                    Gc1   = Calriren.CalrirenNull(r["gc1"]),
                    Ogu1  = SafeStr(r, "ogu1"), Ogu2 = SafeStr(r, "ogu2"),
                    Ogu3  = SafeStr(r, "ogu3"), Ogu4 = SafeStr(r, "ogu4"),
                    Ogu5  = SafeStr(r, "ogu5"), Ogu6 = SafeStr(r, "ogu6"),
                    Ogu   = SafeStr(r, "ogu"),
                });
            }
            }
            finally { _suppressOsanModified = false; }
            // Freshly loaded rows count as unmodified. The dependent IsAutoGenerateAvailable is
            // then announced to bindings.
            HasProductModified    = false;
            OnPropertyChanged(nameof(IsAutoGenerateAvailable));
        }

        private async Task LoadOrdbgsAsync()
        {
            Ordbgs.Clear();
            try
            {
                var dt = await CalrirenDB.DtAsync(
                    @"SELECT T.*, S.gname FROM ordbg T LEFT JOIN sag1 S ON T.gcode = S.gcode WHERE T.xkey=@x ORDER BY T.no1",
                    ("@x", Xkey));
                // No is a 1-based position in no1 order, not the stored no1. BuildSavePacket
                // renumbers no1 the same way, by position, when saving.
                int idx = 0;
                foreach (DataRow r in dt.Rows)
                {
                    idx++;
                    Ordbgs.Add(new OrdbgItem
                    {
                        No   = idx,
                        Gcode  = Calriren.CalrirenNull(r["gcode"]),
                        GName  = Calriren.CalrirenNull(r["gname"]),
                        Bsgem  = Calriren.CalrirenDec(r["bsgem"]),
                        Bdate  = Calriren.CalrirenNull(r["bdate"]),
                        Bgem1  = Calriren.CalrirenDec(r["bgem1"]),
                        Bgem2  = Calriren.CalrirenDec(r["bgem2"]),
                        Igu    = Calriren.CalrirenInt(r["igu"]) == 1,
                        Bgem   = Calriren.CalrirenDec(r["bgem"]),
                        Bex    = Calriren.CalrirenInt(r["bex"]),
                        Bsu    = Calriren.CalrirenDec(r["bsu"]),
                        Bgu1   = Calriren.CalrirenNull(r["bgu1"]), Bgu2 = Calriren.CalrirenNull(r["bgu2"]),
                        Bgu3   = Calriren.CalrirenNull(r["bgu3"]), Bgu4 = Calriren.CalrirenNull(r["bgu4"]),
                        Bgu5   = Calriren.CalrirenNull(r["bgu5"]), Bgu6 = Calriren.CalrirenNull(r["bgu6"]),
                        Bgu    = Calriren.CalrirenNull(r["bgu"]),
                        Obno   = Calriren.CalrirenNull(r["obno"]),
                        Bigo   = Calriren.CalrirenNull(r["bigo"]),
                    });
                }
            }
            catch (Exception ex) { StatusText = $"❌ 소모자재 로드 오류: {ex.Message}"; }
            // Both change flags are cleared after a load. BuildSavePacket reads them to choose
            // between insert and update for the ordbg section.
            _iObgChg  = 0;
            _iObnoChg = 0;
        }

        private async Task LoadOspsAsync()
        {
            // On any failure below, the catch sets HasOsp false, IsEditMode false and
            // IsCheck5Locked true. This differs from the empty-history case, which turns edit mode
            // on.
            Osps.Clear();
            try
            {
                // ordbg 폴백 — osp.sg1이 NULL인 레거시 데이터 대비
                var ordbgSg1 = new Dictionary<int, string>();
                // The map goes from no1 to gcode, and the first gcode seen for a no1 wins. If this
                // query fails, the map stays empty and no fallback is applied.
                try
                {
                    var db = await CalrirenDB.DtAsync(
                        "SELECT no1, gcode FROM ordbg WHERE xkey=@x", ("@x", Xkey));
                    foreach (DataRow r in db.Rows)
                    {
                        int no1 = Calriren.CalrirenInt(r["no1"]);
                        string gc = Calriren.CalrirenNull(r["gcode"]);
                        if (!ordbgSg1.ContainsKey(no1)) ordbgSg1[no1] = gc;
                    }
                }
                catch { }

                // Ordering by no1 first keeps each group's rows contiguous. The grouping loop
                // depends on that, because it closes a group whenever no1 changes.
                var rows = (await CalrirenDB.DtAsync(
                    @"SELECT P.*, T.sg1, T.ock, S.sname, S.kug, S.gc1,
                             S.bkx, S.bky, S.bkz, S.bulk, S.bper, S.weight
                      FROM (osp P LEFT JOIN osan T ON P.okey = T.okey)
                           LEFT JOIN sang S ON P.ksc = S.scode
                      WHERE P.xkey=@x ORDER BY P.no1, T.sg1, T.okey", ("@x", Xkey)))
                    .Rows.Cast<DataRow>().ToList();

                // With no shipment history, the order stays editable and check 5 is locked.
                if (rows.Count == 0)
                {
                    HasOsp          = false;
                    IsEditMode      = true;
                    IsCheck5Locked  = true;
                    return;
                }

                // 그룹 경계(no1 변경)마다 합계 행, 그 사이에 품목 행.
                var r0 = rows[0];
                // Group state is seeded from the first row, so the first iteration does not
                // trigger a group break.
                int curNo1 = Calriren.CalrirenInt(r0["no1"]);
                string curSg1 = Calriren.CalrirenNull(r0["sg1"]);
                // A null or empty sg1 takes the group's ordbg gcode as its carrier code. If that
                // is also missing, it becomes an empty string, so BuildSummaryAsync matches no
                // case.
                if (string.IsNullOrEmpty(curSg1) && ordbgSg1.TryGetValue(curNo1, out var fb0)) curSg1 = fb0;
                if (curSg1 == null) curSg1 = "";

                // curKck holds the no1 of the group being accumulated. curSg1 holds the carrier
                // code taken from that group's first row.
                int curKck = curNo1;
                decimal gBulk = 0, gWeight = 0;
                var groupItems = new List<OspItem>();
                int seqNo = 0;

                foreach (DataRow r in rows)
                {
                    int thisNo1 = Calriren.CalrirenInt(r["no1"]);
                    string thisSg1 = Calriren.CalrirenNull(r["sg1"]);
                    if (string.IsNullOrEmpty(thisSg1) && ordbgSg1.TryGetValue(thisNo1, out var fb)) thisSg1 = fb;
                    if (thisSg1 == null) thisSg1 = "";

                    // ── 그룹 경계: 합계 출력 ──
                    if (thisNo1 != curKck)
                    {
                        // The summary for the finished group is appended after that group's item
                        // rows and before the next group's first item. The totals and item list
                        // are then reset.
                        Osps.Add(await BuildSummaryAsync(curSg1, curKck, gBulk, gWeight, groupItems));
                        curSg1 = thisSg1; curKck = thisNo1;
                        gBulk = 0; gWeight = 0;
                        groupItems.Clear();
                    }

                    // ── 품목 행 ──
                    decimal psu    = Calriren.CalrirenDec(r["psu"]);
                    decimal bulk   = Calriren.CalrirenDec(r["bulk"]);
                    decimal bper   = Calriren.CalrirenDec(r["bper"]);
                    decimal weight = Calriren.CalrirenDec(r["weight"]);
                    // The first unit counts its full bulk, and each further unit adds bulk times
                    // bper. For example, psu 3, bulk 2 and bper 0.5 give (3-1)*2*0.5+2 = 4. Weight
                    // is simply psu times weight.
                    decimal bulkSum   = (psu - 1) * bulk * bper + bulk;
                    decimal weightSum = psu * weight;
                    gBulk   += bulkSum;
                    gWeight += weightSum;

                    // SeqNo counts item rows across all groups and skips summary rows. Ock mirrors
                    // no1, and CkLabel is the state text for the bg code.
                    var item = new OspItem
                    {
                        IsSummary = false,
                        SeqNo     = ++seqNo,
                        Sn        = Calriren.CalrirenInt(r["sn"]), Xkey  = Calriren.CalrirenNull(r["xkey"]),
                        No1       = thisNo1,              Sg1   = thisSg1,
                        Ock       = thisNo1,              SName = Calriren.CalrirenNull(r["sname"]),
                        Kug       = Calriren.CalrirenNull(r["kug"]), Ksc  = Calriren.CalrirenInt(r["ksc"]),
                        Psu       = psu,
                        CkLabel   = OrderStateText(Calriren.CalrirenInt(r["bg"])),
                        BulkSum   = bulkSum,  WeightSum = weightSum,
                        Bkx  = Calriren.CalrirenDec(r["bkx"]), Bky  = Calriren.CalrirenDec(r["bky"]),
                        Bkz  = Calriren.CalrirenDec(r["bkz"]),  Bulk = bulk, Bper = bper, Weight = weight,
                        ATm  = Calriren.CalrirenNull(r["a_tm"]), ACode  = Calriren.CalrirenNull(r["a_code"]),
                        UTm  = Calriren.CalrirenNull(r["u_tm"]), UCode  = Calriren.CalrirenNull(r["u_code"]),
                        PTm  = Calriren.CalrirenNull(r["p_tm"]), PCode  = Calriren.CalrirenNull(r["p_code"]),
                    };
                    Osps.Add(item);
                    groupItems.Add(item);
                }

                // ── 마지막 그룹 합계 출력 ──
                Osps.Add(await BuildSummaryAsync(curSg1, curKck, gBulk, gWeight, groupItems));

                // Once shipment history exists, the form opens read-only with check 5 unlocked.
                HasOsp         = true;
                IsEditMode     = false;
                IsCheck5Locked = false;
            }
            catch (Exception ex) { StatusText = $"❌ 출고 이력 로드 오류: {ex.Message}"; HasOsp = false; IsEditMode = false; IsCheck5Locked = true; }
        }

        /// <summary>
        /// 그룹 합계 행 생성 — 택배 구분(sg1)별 요금/규격 정보 계산.
        /// SName=요금 정보, Kug=부피/무게 정보.
        /// </summary>
        private async Task<OspItem> BuildSummaryAsync(string sg1, int ock, decimal bulkSum, decimal weightSum,
            List<OspItem> details)
        {
            // Sg1 codes other than 101, 201, 211 and 221 leave both texts empty. Any exception is
            // swallowed and keeps whatever text was built before it.
            string feeInfo = "", dimInfo = "";
            try
            {
                switch (sg1)
                {
                    // 화물(101) — 부피/무게 기준 최소 요금
                    case "101":
                    {
                        // obw holds tiers, owgu 1 for volume and 2 for weight. The query picks the
                        // smallest threshold at or above the total. For example, a bulk total of 4
                        // with thresholds 3, 5 and 10 selects 5. With no tier, an over-limit
                        // marker is shown.
                        var t = await CalrirenDB.DtAsync(
                            @"SELECT owbw, owgem FROM obw WHERE owgu=1 AND owbw>=@v ORDER BY owbw LIMIT 1",
                            ("@v", (object)bulkSum));
                        var w = await CalrirenDB.DtAsync(
                            @"SELECT owbw, owgem FROM obw WHERE owgu=2 AND owbw>=@v ORDER BY owbw LIMIT 1",
                            ("@v", (object)weightSum));
                        string vol = t.Rows.Count > 0
                            ? $"부피:{Calriren.CalrirenDec(t.Rows[0]["owgem"]):N0} < {Calriren.CalrirenDec(t.Rows[0]["owbw"]):N0}"
                            : "***부피초과***";
                        string wt = w.Rows.Count > 0
                            ? $"무게:{Calriren.CalrirenDec(w.Rows[0]["owgem"]):N0} < {Calriren.CalrirenDec(w.Rows[0]["owbw"]):N0}"
                            : "***무게초과***";
                        // For code 101, the volume text goes in SName and the weight text in Kug.
                        feeInfo = vol;
                        dimInfo = wt;
                        break;
                    }

                    // 박스(201/211/221) — ofee + obox 조인으로 최소 박스 조회
                    case "201":
                    case "211":
                    case "221":
                    {
                        // Candidate boxes for this carrier code are scanned in obn order, and the
                        // first one passing every check is chosen.
                        var t = await CalrirenDB.DtAsync(
                            @"SELECT F.ofname,F.ofgem,F.ofw,B.obx,B.oby,B.obz,B.obulk
                              FROM ofee F LEFT JOIN obox B ON F.obn=B.obn
                              WHERE F.sg1=@s ORDER BY F.obn", ("@s", (object)sg1));
                        foreach (DataRow r in t.Rows)
                        {
                            var obulk = Calriren.CalrirenDec(r["obulk"]);
                            var ofw   = Calriren.CalrirenDec(r["ofw"]);
                            // A box must hold the group's bulk total. Its weight limit is checked
                            // for every code except 211. Only each item's Bkx is compared with the
                            // box's obx.
                            if (obulk < bulkSum) continue;
                            if (sg1 != "211" && ofw < weightSum) continue;
                            decimal? obx = Calriren.CalrirenDec(r["obx"]);
                            bool dimOk = details.All(d => obx >= d.Bkx);
                            if (!dimOk) continue;
                            feeInfo = $"[{Calriren.CalrirenNull(r["ofname"])}] 금액:{Calriren.CalrirenDec(r["ofgem"]):N0}";
                            dimInfo = $"부피:{Calriren.CalrirenDec(r["obulk"]):N3} = {Calriren.CalrirenDec(r["obx"])}*{Calriren.CalrirenDec(r["oby"])}*{Calriren.CalrirenDec(r["obz"])}";
                            break;
                        }
                        // The marker appears only when no box passed the checks. dimInfo then
                        // stays empty.
                        if (string.IsNullOrEmpty(feeInfo)) feeInfo = "***박스없음***";
                        break;
                    }
                }
            }
            catch { }

            // A summary row carries the group number in both No1 and Ock, leaves SeqNo unset, and
            // reuses SName and Kug for its two texts.
            return new OspItem
            {
                IsSummary = true,
                Sg1       = sg1,
                Ock       = ock,
                No1       = ock,
                BulkSum   = bulkSum, WeightSum = weightSum,
                SName     = feeInfo,   // 표시 텍스트
                Kug       = dimInfo,   // 규격 정보
            };
        }

        // ====================== 저장 ======================

        private bool CanSavePerm()
        {
            // New orders need the register right and existing ones the modify right. With no
            // permission object, saving is allowed.
            if (IsNew) return _perm?.Has("주문배송.등록") ?? true;
            return _perm?.Has("주문배송.수정") ?? true;
        }

        /// <summary>
        /// The same permission test is repeated inside SaveAsync, which reports a refusal with a
        /// message box.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSavePerm))]
        public async Task SaveAsync()
        {
            // At least one of orderer or recipient name is required, plus at least one detail row.
            if (string.IsNullOrWhiteSpace(Jname) && string.IsNullOrWhiteSpace(Bname))
            { StatusText = "⚠ 주문자 또는 수령인을 입력하세요."; return; }
            if (Osans.Count == 0)
            { StatusText = "⚠ 명세 행이 없습니다."; return; }

            if (IsNew)
            {
                if (!(_perm?.Has("주문배송.등록") ?? true))
                {
                    MessageBox.Show("주문을 등록할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                    StatusText = "권한 없음: 주문 등록"; return;
                }
            }
            else
            {
                if (!(_perm?.Has("주문배송.수정") ?? true))
                {
                    MessageBox.Show("주문을 수정할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                    StatusText = "권한 없음: 주문 수정"; return;
                }
            }

            // A key is generated for new orders and for the placeholder or empty key. The packet's
            // A/U mode still comes from IsNew alone.
            if (IsNew || Xkey == "<추가>" || string.IsNullOrEmpty(Xkey))
                Xkey = await GenerateXkeyAsync();
            await SaveViaTcpAsync();
        }

        private async Task SaveViaTcpAsync()
        {
            // "A" marks an insert and "U" an update. The same letter is stored in _pendingGu and
            // must come back in the reply.
            string gu = IsNew ? "A" : "U";
            string packet = BuildSavePacket(gu);

            IsBusy = true;
            try
            {
                // _pendingGu and _pendingTcs are set before sending, so OnTcpPacket can match a
                // reply that arrives immediately.
                _pendingGu  = gu;
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside OnTcpPacket when it completes the task.
                _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                await _tcp.SendAsync(packet);
                // After 10 seconds without a reply, the save is reported as timed out. The finally
                // block clears _pendingTcs, so a late reply is ignored.
                var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(10_000));
                if (done != _pendingTcs.Task)
                { StatusText = "⚠ 서버 응답 시간초과"; return; }

                string result = await _pendingTcs.Task;
                // OnTcpPacket completes with "O:" on success or "E:" plus a message. The error
                // text is the part after that two-character prefix.
                if (result.StartsWith("O:"))
                {
                    IsNew = false;
                    // On success, the order is reloaded under its key before the close request, so
                    // the loaded state reflects what the server stored.
                    await LoadAsync(Xkey);
                    RaiseCloseRequested();
                    StatusText = $"💾 저장 완료 — {Xkey}";
                }
                else
                {
                    string err = result.Length > 2 ? result[2..] : "오류";
                    StatusText = $"❌ 저장 실패: {err}";
                    MessageBox.Show(err, "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex) { StatusText = $"저장 예외: {ex.Message}"; }
            finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
        }

        private async Task<string> GenerateXkeyAsync()
        {
            // An unparsable user code becomes 0. Keys take the form yyyyMMdd, a three-digit user
            // code, '-', and a three-digit sequence.
            int.TryParse(_appState.UserCode, out int userCode);
            string prefix = $"{DateTime.Now:yyyyMMdd}{userCode:000}-";
            // MAX compares keys as strings. A maximum ending in "-012" yields sequence 13, written
            // "013", and no match starts at 1.
            var maxKey = await CalrirenDB.ScalarAsync(
                "SELECT MAX(xkey) FROM ord WHERE xkey LIKE @p", ("@p", prefix + "%"));
            int seq = 1;
            if (!string.IsNullOrEmpty(maxKey))
            {
                var parts = maxKey.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[1], out int lastSeq))
                    seq = lastSeq + 1;
            }
            return $"{prefix}{seq:000}";
        }

        /// <summary>
        /// ORD 저장 패킷: G=xkey;gere;iUpOsan;iInsOb 헤더 + ord/osan/ordbg(/osp) 행.
        /// </summary>
        private string BuildSavePacket(string gu)
        {
            // FS separates sections, RS separates rows and US separates fields. OnTcpPacket splits
            // replies on the same FS and US characters.
            const char FS = '\x11', RS = '\x0E', US = '\x12';

            // A full osan insert is sent in edit mode or when shipment rows are pending. Otherwise
            // only okey, sg1 and ock are sent as an update.
            bool iUpOsan = IsEditMode || _pendingOspRows.Count > 0;
            // ordbg rows are sent as inserts when either ordbg change flag is set or the order is
            // new, and as updates otherwise.
            bool iInsOb  = _iObgChg == 1 || _iObnoChg == 1 || IsNew;

            // G = xkey + header flags
            string g = $"{EscapeQuotes(Xkey)}{US}{GereCode}{US}{(iUpOsan ? 1 : 0)}{US}{(iInsOb ? 1 : 0)}";

            // The 27 values must stay in the same order as the ord column list written below. The
            // "(" and ")" markers travel as separate fields.
            string ordValues = string.Join(US, new[] {
                "(",
                EscapeQuotes(Xkey),
                ToStringOrZero(SelectedOrderState?.Code ?? 0), ToStringOrZero(IsMtig ? 1 : 0),
                EscapeQuotes(Jdate), EscapeQuotes(Kdate), ToStringOrZero(IsPaid ? 1 : 0),
                EscapeQuotes(Jname), EscapeQuotes(Jtel), EscapeQuotes(Bname), EscapeQuotes(Btel), EscapeQuotes(Bzip), EscapeQuotes(Bjuso),
                ToStringOrZero(Osg), ToStringOrZero(Obg1), ToStringOrZero(Obg2),
                ToStringOrZero(SelectedShipKind?.Code ?? 0),
                EscapeQuotes(Bmsg), EscapeQuotes(Bno),
                ToStringOrZero(GereCode), ToStringOrZero(Oig), ToStringOrZero(Hg), EscapeQuotes(Bigo),
                EscapeQuotes(OXkey), ToStringOrZero(OPcode), ToStringOrZero(OSgu), ToStringOrZero(OSgem), ToStringOrZero(OBgem),
                ")"
            });

            string tbl = iUpOsan
                ? "INSERT INTO osan (okey,xkey,osna,osku,osu,otg,otgem,osc,scode,sg1,ock,cno,obno,bigo,ogu1,ogu2,ogu3,ogu4,ogu5,ogu6,ogu)"
                : "UPDATE osan (okey,sg1,ock)";

            var sb = new System.Text.StringBuilder();

            // ---- ORD header ----
            sb.Append("ORD").Append(FS).Append("410").Append(FS).Append(gu).Append(FS).Append(g).Append(RS);
            sb.Append("INSERT INTO ord (xkey,gu,mgu,jdate,kdate,oigub,jname,jtel,bname,btel,bzip,bjuso,osg,obg1,obg2,bgu,bmsg,bno,code,oig,hg,bigo,o_xkey,o_pcode,o_sgu,o_sgem,o_bgem)").Append(RS);
            sb.Append(ordValues).Append(RS);

            // ---- osan rows — okey가 없거나 '_'를 포함하면 {xkey}_{순번}으로 재할당
            sb.Append(tbl).Append(RS);
            int si = 0;
            foreach (var o in Osans)
            {
                si++;
                // Generated keys contain '_', so any such key is reassigned by current position on
                // every save. For example, the third row becomes the order key followed by "_003".
                // The item itself is modified.
                if (string.IsNullOrWhiteSpace(o.Okey) || o.Okey.Contains("_"))
                    o.Okey = $"{Xkey}_{si:000}";
                string row;
                if (iUpOsan)
                {
                    // A null product code is written as the literal Null rather than 0.
                    string scode = o.Scode.HasValue ? ToStringOrZero(o.Scode.Value) : "Null";
                    // otgem is recomputed as quantity times unit price, not taken from the loaded
                    // Otgem.
                    row = string.Join(US, new[] {
                        "(",
                        EscapeQuotes(o.Okey), EscapeQuotes(Xkey),
                        EscapeQuotes(o.Osna), EscapeQuotes(o.Osku),
                        ToStringOrZero(o.Osu), ToStringOrZero(o.Otg), ToStringOrZero(o.Osu * o.Otg),
                        EscapeQuotes(o.Osc), scode,
                        EscapeQuotes(o.Sg1), ToStringOrZero(o.Ock), ToStringOrZero(o.Cno),
                        EscapeQuotes(o.Obno), EscapeQuotes(o.Bigo),
                        EscapeQuotes(o.Ogu1), EscapeQuotes(o.Ogu2), EscapeQuotes(o.Ogu3), EscapeQuotes(o.Ogu4), EscapeQuotes(o.Ogu5), EscapeQuotes(o.Ogu6),
                        EscapeQuotes(o.Ogu),
                        ")"
                    });
                }
                else
                {
                    row = string.Join(US, new[] { "(", EscapeQuotes(o.Okey), EscapeQuotes(o.Sg1), ToStringOrZero(o.Ock), ")" });
                }
                sb.Append(row).Append(RS);
            }

            // ---- ordbg rows ----
            sb.Append(FS).Append("ORDBG").Append(RS);
            if (iInsOb)
            {
                sb.Append("insert into ordbg (xkey,no1,gcode,igu,bsgem,bdate,bgem1,bgem2,bgem,bex,bsu,bgu1,bgu2,bgu3,bgu4,bgu5,bgu6,bgu,obno,bigo)").Append(RS);
            }
            else
            {
                // The update column list leaves out bex and obno, and the update rows below leave
                // out the same two fields.
                sb.Append("update ordbg (xkey,no1,gcode,igu,bsgem,bdate,bgem1,bgem2,bgem,bsu,bgu1,bgu2,bgu3,bgu4,bgu5,bgu6,bgu,bigo)").Append(RS);
            }
            int obgNo = 0;
            foreach (var ob in Ordbgs)
            {
                obgNo++;
                string obRow;
                if (iInsOb)
                {
                    // no1 is written as the row's 1-based position, so deleted or reordered rows
                    // renumber the remaining ones.
                    obRow = string.Join(US, new[] {
                        "(",
                        EscapeQuotes(Xkey), ToStringOrZero(obgNo), EscapeQuotes(ob.Gcode),
                        ToStringOrZero(ob.Igu ? 1 : 0), ToStringOrZero(ob.Bsgem), EscapeQuotes(ob.Bdate),
                        ToStringOrZero(ob.Bgem1), ToStringOrZero(ob.Bgem2), ToStringOrZero(ob.Bgem), ToStringOrZero(ob.Bex), ToStringOrZero(ob.Bsu),
                        EscapeQuotes(ob.Bgu1), EscapeQuotes(ob.Bgu2), EscapeQuotes(ob.Bgu3), EscapeQuotes(ob.Bgu4),
                        EscapeQuotes(ob.Bgu5), EscapeQuotes(ob.Bgu6), EscapeQuotes(ob.Bgu), EscapeQuotes(ob.Obno), EscapeQuotes(ob.Bigo),
                        ")"
                    });
                }
                else
                {
                    obRow = string.Join(US, new[] {
                        "(",
                        EscapeQuotes(Xkey), ToStringOrZero(obgNo), EscapeQuotes(ob.Gcode),
                        ToStringOrZero(ob.Igu ? 1 : 0), ToStringOrZero(ob.Bsgem), EscapeQuotes(ob.Bdate),
                        ToStringOrZero(ob.Bgem1), ToStringOrZero(ob.Bgem2), ToStringOrZero(ob.Bgem), ToStringOrZero(ob.Bsu),
                        EscapeQuotes(ob.Bgu1), EscapeQuotes(ob.Bgu2), EscapeQuotes(ob.Bgu3), EscapeQuotes(ob.Bgu4),
                        EscapeQuotes(ob.Bgu5), EscapeQuotes(ob.Bgu6), EscapeQuotes(ob.Bgu), EscapeQuotes(ob.Bigo),
                        ")"
                    });
                }
                sb.Append(obRow).Append(RS);
            }

            // ---- 수정 저장 시 대기 중인 출고 이력 행을 osp에 삽입
            if (_pendingOspRows.Count > 0 && gu == "U")
            {
                sb.Append(FS).Append("OSP").Append(RS);
                sb.Append("INSERT INTO osp (okey,scode,sn,xkey,no1,ksc,ss,osu,psu,bg)").Append(RS);
                foreach (var r in _pendingOspRows)
                {
                    // Quantities are formatted with up to three decimals, so 1.5 is sent as "1.5"
                    // and 2 as "2".
                    string row = string.Join(US, new[] {
                        "(", EscapeQuotes(r.Okey), ToStringOrZero(r.Scode), ToStringOrZero(r.Sn), EscapeQuotes(r.Xkey), ToStringOrZero(r.No1),
                        ToStringOrZero(r.Ksc), r.Ss.ToString("0.###"), r.Osu.ToString("0.###"),
                        r.Psu.ToString("0.###"), "", ")"
                    });
                    sb.Append(row).Append(RS);
                }
            }
            return sb.ToString();
        }

        // ====================== TCP ======================

        private void OnTcpPacket(string plain)
        {
            // EXEC BAR_OA 응답 — 바코드 라벨 대기
            var execParts = plain.Split('\x11');
            // Barcode label replies are handled first. They complete _barTcs with "O" or "E:" plus
            // a message and are never treated as save replies.
            if (execParts.Length >= 3 && execParts[0] == "EXEC" && execParts[1] == "BAR_OA")
            {
                if (_barTcs != null)
                {
                    if (execParts[2] == "O")
                        _barTcs.TrySetResult("O");
                    else
                        _barTcs.TrySetResult("E:" + (execParts.Length > 3 ? execParts[3] : "서버오류"));
                }
                return;
            }
            // Replies are ignored when no save is waiting or the table tag is not ORD.
            if (_pendingTcs == null) return;
            var parts = plain.Split('\x11');
            if (parts.Length < 3 || parts[0] != "ORD") return;
            string response = parts[2];
            if (response == "O")
            {
                // 응답 G의 첫 필드가 보낸 gu와 같을 때만 완료
                var gParts = parts.Length > 3 ? parts[3].Split('\x12') : Array.Empty<string>();
                // A success reply whose header mode differs from the pending A/U letter is
                // ignored, and the save then runs into its timeout.
                if ((gParts.Length > 0 ? gParts[0] : "") != _pendingGu) return;
                _pendingTcs.TrySetResult("O:");
            }
            else if (response == "E")
            {
                // 에러 메시지는 p[4] — p[3]은 G 헤더
                string errMsg = parts.Length > 4 ? parts[4] : "서버오류";
                // Responses other than O or E leave the pending save waiting.
                _pendingTcs.TrySetResult("E:" + errMsg);
            }
        }

        /// <summary>
        /// AddMtig raises this event after its checks, and a subscriber is expected to open the
        /// sales-slip entry.
        /// </summary>
        public event Action? AddMtigRequested;

        /// <summary>바코드 라벨 출력 요청</summary>
        public event EventHandler? BarLabelOpenRequested;

        /// <summary>
        /// With no permission object, the sales-link command is allowed.
        /// </summary>
        private bool CanAddMtigPerm() => _perm?.Has("주문배송.매출연동") ?? true;

        [RelayCommand(CanExecute = nameof(CanAddMtigPerm))]
        public void AddMtig()
        {
            // A sales slip needs a stored order key, so the command stops while the order is
            // unsaved.
            if (IsNew)
            {
                StatusText = "⚠ 주문을 먼저 저장한 후 매출 추가가 가능합니다.";
                return;
            }
            if (!(_perm?.Has("주문배송.매출연동") ?? true))
            {
                MessageBox.Show("매출 연동(매출전표 생성) 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText = "권한 없음: 매출 연동";
                return;
            }
            AddMtigRequested?.Invoke();
        }

        // ---- 매출전표 변경 후 목록 새로고침 ----
        public async Task ReloadMtigsAsync()
        {
            await LoadMtigsAsync();
        }

        [RelayCommand] public void AddOsan()
        {
            // The new row's cno is the app's storage number, or 1 when that is unparsable or 0.
            // The new row becomes the selection.
            int.TryParse(_appState.StorageNo, out int sno); if (sno == 0) sno = 1;
            Osans.Add(new OsanItem { Cno = sno });
            SelectedOsan = Osans[Osans.Count - 1];
        }
        [RelayCommand] public void DeleteOsan()
        {
            // Nothing happens without a selection. After removal, UpdateOsg is called.
            if (SelectedOsan != null) { Osans.Remove(SelectedOsan); UpdateOsg(); }
        }


        // ====================== 배송 추적 ======================

        /// <summary>명세 행의 Sg1+Obno로 택배사별 추적 URL 열기</summary>
        [RelayCommand]
        private void TrackingUrl(OsanItem? item)
        {
            // A null row is ignored. Otherwise the carrier code and waybill number are passed to
            // OpenTrackingUrl.
            if (item == null) return;
            OpenTrackingUrl(item.Sg1, item.Obno);
        }

        /// <summary>소모자재 행의 Gcode+Obno로 택배사별 추적 URL 열기</summary>
        [RelayCommand]
        private void TrackingUrlOrdbg(OrdbgItem? item)
        {
            if (item == null) return;
            // For consumable rows, Gcode is passed in the carrier-code position alongside the
            // row's waybill number.
            OpenTrackingUrl(item.Gcode, item.Obno);
        }
    }
}
