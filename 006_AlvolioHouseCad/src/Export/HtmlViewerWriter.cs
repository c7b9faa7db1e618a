/*
 * Produces a single self-contained HTML page that shows the house model in a browser with three.js
 * inlined. Build turns the model into comma-separated number lists: segment endpoints, cover
 * triangles meshed face by face, and each segment's part number and explode offset. It adds a JSON
 * parts table, and BuildHtml splices all of these into script constants ahead of the viewer
 * script. That script groups line segments by part and orbits the camera from pointer and wheel
 * input. It moves groups by their offsets for the explode slider and for a timed assembly
 * play-through in ORDER.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using Alvolio.House.Cad.Geometry3D;
using Alvolio.House.Cad.Mesh;

namespace Alvolio.House.Cad.Export;

/// <summary>빌드된 모델 → 자기완결형 HTML 3D 뷰어(three.js 인라인). 단일 파일, 인터넷 불필요.</summary>
public static class HtmlViewerWriter
{
    /// <summary>
    /// The date is a parameter, so output for a given model and date is repeatable; Save supplies
    /// DateTime.Today. A null mats is passed on to PartMap.Rows unchanged.
    /// </summary>
    public static string Build(HouseModel3D m3, HouseParams p, string typeName, string bigo, DateTime today,
                               IReadOnlyList<MaterialLine>? mats = null)
    {
        string seg = BuildSegArray(m3);
        var (coverPos, coverIdx) = BuildCoverArrays(m3);
        // Walks m3.Segments in the same order as BuildSegArray, so segment s in the script is
        // SEG[s*6..s*6+5], SEGP[s] and SEGO[s*3..s*3+2]; reordering either builder would misalign
        // them.
        var (segp, sego) = BuildSegPartArrays(m3, p);
        string partsJson = BuildPartsJson(mats, p.Code);
        return BuildHtml(seg, coverPos, coverIdx, segp, sego, partsJson, p, typeName, bigo, today);
    }

    public static void Save(string path, HouseModel3D m3, HouseParams p, string typeName, string bigo,
                            IReadOnlyList<MaterialLine>? mats = null)
    {
        var html = Build(m3, p, typeName, bigo, DateTime.Today, mats);
        // UTF8Encoding(false) writes no byte-order mark ahead of the doctype.
        File.WriteAllText(path, html, new UTF8Encoding(false));
    }

    // ── 데이터 배열 ──────────────────────────────────────────────────────────

    private static string BuildSegArray(HouseModel3D m3)
    {
        // Writes six numbers per segment (A then B) with no brackets; BuildHtml wraps the list in
        // a Float32Array literal, and an empty model gives an empty array.
        var sb = new StringBuilder();
        bool first = true;
        foreach (var s in m3.Segments)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append(F(s.A.X)).Append(',').Append(F(s.A.Y)).Append(',').Append(F(s.A.Z)).Append(',')
              .Append(F(s.B.X)).Append(',').Append(F(s.B.Y)).Append(',').Append(F(s.B.Z));
        }
        return sb.ToString();
    }

    // returns (positions, indices)
    private static (string pos, string idx) BuildCoverArrays(HouseModel3D m3)
    {
        // Only cover faces are meshed, one face at a time. Each face's local indices are shifted
        // by the number of vertices already written, so all faces share one position list.
        var sbPos = new StringBuilder();
        var sbIdx = new StringBuilder();
        int offset = 0;
        bool firstP = true, firstI = true;

        foreach (var f in m3.Faces)
        {
            if (f.Part != Part.Cover) continue;
            var mesh = FaceMesher.Build(f);

            foreach (var v in mesh.Vertices)
            {
                if (!firstP) sbPos.Append(',');
                firstP = false;
                sbPos.Append(F(v.X)).Append(',').Append(F(v.Y)).Append(',').Append(F(v.Z));
            }
            foreach (int i in mesh.Indices)
            {
                if (!firstI) sbIdx.Append(',');
                firstI = false;
                // For example, if the first face had 4 vertices, the next face's index 0 is
                // written as 4.
                sbIdx.Append(i + offset);
            }
            offset += mesh.Vertices.Count;
        }
        return (sbPos.ToString(), sbIdx.ToString());
    }

    private static (string segp, string sego) BuildSegPartArrays(HouseModel3D m3, HouseParams p)
    {
        var sbComp = new StringBuilder();
        var sbOffset = new StringBuilder();
        bool firstC = true, firstO = true;

        foreach (var s in m3.Segments)
        {
            // The script matches this number against the position of a row in PARTS and treats 7
            // as the cover.
            int comp = (int)s.Part;
            // per-segment offset vector (unit scale; scaled by explode factor in JS)
            var (dx, dy, dz) = ExplodeRules.Offset(s.Part, s.A, p, 1.0);
            // The offset is taken from endpoint A at unit scale; the script multiplies it by the
            // slider fraction or by the animation's remaining time.
            if (!firstC) sbComp.Append(',');
            firstC = false;
            sbComp.Append(comp);
            if (!firstO) sbOffset.Append(',');
            firstO = false;
            sbOffset.Append(F(dx)).Append(',').Append(F(dy)).Append(',').Append(F(dz));
        }
        return (sbComp.ToString(), sbOffset.ToString());
    }

    private static string BuildPartsJson(IReadOnlyList<MaterialLine>? mats, int code)
    {
        // Row i becomes card i in the viewer, and clicking card i selects segment group i. The
        // short keys n, s, q and u are read back as l.n, l.s, l.q and l.u, and quantities are
        // written with no decimal places.
        var rows = PartMap.Rows(mats, code);
        var data = rows.Select((row, i) => new
        {
            f = i,
            label = row.Label,
            lines = row.Lines.Select(m => new { n = m.Name, s = m.Spec, q = m.Qty.ToString("0"), u = m.Unit }).ToArray()
        }).ToArray();
        // Relaxed escaping keeps Hangul readable in the page; '<' is written as a unicode escape so
        // the data cannot end the inline script block.
        return JsonSerializer.Serialize(data, _jsonOpts).Replace("<", "\\u003c");
    }

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Three decimals in invariant culture, so 1.23456 becomes "1.235". A comma can then only ever
    /// separate numbers inside the script arrays, whatever the current culture.
    /// </summary>
    private static string F(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

    // ── HTML 조립 ─────────────────────────────────────────────────────────────

    private static string BuildHtml(string seg, string coverPos, string coverIdx,
        string segp, string sego, string partsJson,
        HouseParams p, string typeName, string bigo, DateTime today)
    {
        double w = p.Width, l = p.Length, h = p.Height;
        string todayJ = today.ToString("yyyy-MM-dd");
        // typeName and bigo go through Esc because they are placed as raw HTML inside the info
        // box.
        string info = $"<b>{Esc(typeName)}</b><br>폭 {w:0.00} × 길이 {l:0.00} × 높이 {h:0.00} m<br>{Esc(bigo)}<br><span style=\"color:#888\">작성 {todayJ}</span>";
        // The part numbers in the order that the assembly animation brings them in, chosen from
        // the placement rules for p.Code.
        string orderJ = string.Join(",", ExplodeRules.OrderFor(PlacementRules.For(p.Code)).Select(part => (int)part));
        string coverOJ = $"[{F(0)},{F(3)},{F(0)}]";   // COVER explode offset (unit scale)

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"ko\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no\">");
        sb.AppendLine($"<title>비닐하우스 3D — {Esc(typeName)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(" html,body{margin:0;height:100%;overflow:hidden;background:#f4f6f8;font-family:'Malgun Gothic',sans-serif}");
        sb.AppendLine(" #c{display:block;width:100%;height:100%;touch-action:none}");
        sb.AppendLine(" #info{position:absolute;left:10px;top:10px;background:rgba(255,255,255,.9);padding:8px 12px;border-radius:8px;font-size:13px;line-height:1.5;max-width:70vw}");
        // 시점 버튼 — 오른쪽 상단(#btns)
        sb.AppendLine(" #btns{position:absolute;right:10px;top:10px;display:flex;gap:6px}");
        sb.AppendLine(" #btns button{font-size:14px;padding:8px 12px;border:0;border-radius:8px;background:#0b6b3a;color:#fff}");
        sb.AppendLine(" #foot{position:absolute;left:10px;bottom:8px;font-size:11px;color:#555}");
        // 부품 표 — 왼쪽 세로 스크롤
        sb.AppendLine(" #parts{position:absolute;left:10px;top:120px;display:flex;flex-direction:column;gap:4px;max-height:55vh;overflow:auto}");
        sb.AppendLine(" #parts .p{background:rgba(255,255,255,.92);border:1px solid #cfd8dc;border-radius:8px;padding:6px 10px;font-size:12px;line-height:1.35;cursor:pointer;min-width:190px}");
        sb.AppendLine(" #parts .p.on{border-color:#0b6b3a;background:#e8f5ee}");
        sb.AppendLine(" #parts .p b{display:block;font-size:13px}");
        // 분해 슬라이더 + 조립 재생 버튼
        sb.AppendLine(" #ctl{position:absolute;left:10px;bottom:36px;display:flex;gap:8px;align-items:center;background:rgba(255,255,255,.92);padding:6px 10px;border-radius:8px;font-size:13px}");
        sb.AppendLine(" #ctl input{width:160px}");
        sb.AppendLine(" #ctl button{font-size:13px;padding:6px 10px;border:0;border-radius:8px;background:#0b6b3a;color:#fff}");
        // On narrow screens the parts table turns into a horizontal strip above the slider bar.
        sb.AppendLine(" @media (max-width:520px){");
        sb.AppendLine("  #info{max-width:calc(100vw - 150px);font-size:12px}");
        sb.AppendLine("  #btns{bottom:auto;top:10px}");
        sb.AppendLine("  #btns button{padding:10px 14px}");
        sb.AppendLine("  #foot{bottom:6px;right:10px}");
        // 부품 표: 하단 가로 스크롤 바로 전환
        sb.AppendLine("  #parts{top:auto;bottom:96px;left:10px;right:10px;flex-direction:row;max-height:none;overflow-x:auto;overflow-y:hidden}");
        sb.AppendLine("  #parts .p{min-width:150px;flex:0 0 auto}");
        sb.AppendLine("  #ctl{bottom:44px;left:10px;right:10px;justify-content:space-between}");
        sb.AppendLine("  #ctl input{width:110px}");
        sb.AppendLine(" }");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine("<canvas id=\"c\"></canvas>");
        sb.AppendLine($"<div id=\"info\">{info}</div>");
        sb.AppendLine("<div id=\"btns\"><button data-v=\"front\">정면</button><button data-v=\"side\">측면</button><button data-v=\"bird\">조감</button></div>");
        sb.AppendLine("<div id=\"parts\"></div>");
        sb.AppendLine("<div id=\"ctl\"><label>분해 <input id=\"ex\" type=\"range\" min=\"0\" max=\"100\" value=\"0\"></label><button id=\"asm\">조립 보기</button><button id=\"all\">전체</button></div>");
        sb.AppendLine("<div id=\"foot\">본 도면은 자재 산출용 개념도이며 구조 안전성 검토·인허가 도면이 아닙니다. · 한 손가락 회전 · 두 손가락 확대</div>");
        sb.AppendLine("<!-- three.js r147 — MIT License. 원문 라이선스는 아래 주석 참조 -->");
        sb.AppendLine("<script>/* three.min.js r147 */ ");
        // The library source is written straight into the page, so it opens without network
        // access; the license text follows in a script block that holds only a comment.
        sb.AppendLine(ThreeJsAsset.Script);
        sb.AppendLine(" </script>");
        sb.AppendLine("<script>/* LICENSE");
        sb.AppendLine(ThreeJsAsset.License);
        sb.AppendLine("*/</script>");
        sb.AppendLine("<script>");
        // These constants are emitted before ViewerJs because its top-level code reads them
        // immediately.
        sb.AppendLine($"const SEG=new Float32Array([{seg}]);");
        sb.AppendLine($"const COVER_POS=new Float32Array([{coverPos}]);");
        sb.AppendLine($"const COVER_IDX=[{coverIdx}];");
        sb.AppendLine($"const SEGP=new Uint8Array([{segp}]);");
        sb.AppendLine($"const SEGO=new Float32Array([{sego}]);");
        // The cover rises 3 units along Y at full explode, independent of ExplodeRules.
        sb.AppendLine($"const COVER_O={coverOJ};");
        sb.AppendLine($"const PARTS={partsJson};");
        sb.AppendLine($"const ORDER=[{orderJ}];");
        // W, L and H set the grid size and position and the camera's target and base distance.
        sb.AppendLine($"const W={w.ToString("0.000", CultureInfo.InvariantCulture)},L={l.ToString("0.000", CultureInfo.InvariantCulture)},H={h.ToString("0.000", CultureInfo.InvariantCulture)};");
        // The script splits each part's segments into two subgroups: 'a' if any offset component
        // is negative, otherwise 'b'. Each subgroup moves by the offset of its first segment.
        // Pitch is clamped to -5..89 degrees, and distance to 0.1R..5R by pinch or by wheel steps
        // of ×1.1/×0.9. On resize R becomes R0/min(1, aspect), so an aspect of 0.5 doubles it.
        sb.AppendLine(ViewerJs());
        sb.AppendLine("</script></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first, so entities created by the later replacements are not
    /// escaped again; "&lt;" becomes "&amp;lt;", not "&amp;amp;lt;".
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Selecting a card dims other groups to 0.2 opacity and the cover to 0.06, unless part 7 is
    /// selected; clicking the same card again clears the selection. The assembly play fades in
    /// entry k of ORDER from k*0.7 s over 0.7 s while it slides back from its offset. With 8
    /// entries it ends after 5.6 s, then resets the slider, explode and selection.
    /// </summary>
    private static string ViewerJs() => @"
const cv=document.getElementById('c');
const rd=new THREE.WebGLRenderer({canvas:cv,antialias:true}); rd.setPixelRatio(Math.min(devicePixelRatio,2));
const sc=new THREE.Scene(); sc.background=new THREE.Color(0xf4f6f8);
const cam=new THREE.PerspectiveCamera(45,1,0.1,2000);
sc.add(new THREE.AmbientLight(0xffffff,0.6));
const dl=new THREE.DirectionalLight(0xffffff,0.7); dl.position.set(-1,2,-1); sc.add(dl);
const cg=new THREE.BufferGeometry(); cg.setAttribute('position',new THREE.BufferAttribute(COVER_POS,3)); cg.setIndex(COVER_IDX); cg.computeVertexNormals();
const coverMesh=new THREE.Mesh(cg,new THREE.MeshPhongMaterial({color:0xcdebff,transparent:true,opacity:0.3,side:THREE.DoubleSide,depthWrite:false})); sc.add(coverMesh);
const grid=new THREE.GridHelper(Math.max(W,L)*1.3,20,0xbbbbbb,0xdddddd); grid.position.set(W/2,0,L/2); sc.add(grid);
const N=SEGP.length,groups=[];
for(let i=0;i<PARTS.length;i++){
  const subMap={};
  for(let s=0;s<N;s++){
    if(SEGP[s]!==i)continue;
    const dx=SEGO[s*3],dy=SEGO[s*3+1],dz=SEGO[s*3+2];
    const key=(dx<0||dy<0||dz<0)?'a':'b';
    if(!subMap[key])subMap[key]={pts:[],off:[dx,dy,dz]};
    for(let j=0;j<6;j++)subMap[key].pts.push(SEG[s*6+j]);
  }
  const gs=[];
  for(const k in subMap){
    const sd=subMap[k];
    const pos=new Float32Array(sd.pts);
    const geo=new THREE.BufferGeometry(); geo.setAttribute('position',new THREE.BufferAttribute(pos,3));
    const mat=new THREE.LineBasicMaterial({color:0x333333,transparent:true,opacity:1});
    const obj=new THREE.LineSegments(geo,mat); sc.add(obj);
    gs.push({obj,off:sd.off,mat});
  }
  groups.push(gs);
}
const tgt=new THREE.Vector3(W/2,H/2,L/2); const R0=Math.max(W,H,L)*1.2; let R=R0;
let yaw=45,pitch=35,dist=R;
function upd(){if(!isFinite(dist))dist=R; const p=pitch*Math.PI/180,y=yaw*Math.PI/180;
 cam.position.set(tgt.x+dist*Math.cos(p)*Math.sin(y),tgt.y+dist*Math.sin(p),tgt.z+dist*Math.cos(p)*Math.cos(y));
 cam.lookAt(tgt);}
function preset(v){if(v==='front'){yaw=0;pitch=10;}else if(v==='side'){yaw=90;pitch=10;}else{yaw=45;pitch=35;} dist=R; upd();}
document.querySelectorAll('#btns button').forEach(b=>b.onclick=()=>preset(b.dataset.v));
const pts=new Map(); let lastD=0;
cv.addEventListener('pointerdown',e=>{pts.set(e.pointerId,{x:e.clientX,y:e.clientY}); cv.setPointerCapture(e.pointerId);});
cv.addEventListener('pointermove',e=>{const q=pts.get(e.pointerId); if(!q)return;
 if(pts.size===1){yaw+=(e.clientX-q.x)*0.4; pitch=Math.min(89,Math.max(-5,pitch-(e.clientY-q.y)*0.3)); upd();}
 q.x=e.clientX;q.y=e.clientY;
 if(pts.size===2){const a=[...pts.values()]; const d=Math.hypot(a[0].x-a[1].x,a[0].y-a[1].y); if(lastD){dist=Math.min(R*5,Math.max(R*0.1,dist*lastD/d)); upd();} lastD=d;}});
const up=e=>{pts.delete(e.pointerId); if(pts.size<2)lastD=0;};
cv.addEventListener('pointerup',up); cv.addEventListener('pointercancel',up);
cv.addEventListener('wheel',e=>{e.preventDefault(); dist=Math.min(R*5,Math.max(R*0.1,dist*(e.deltaY>0?1.1:0.9))); upd();},{passive:false});
function resize(){const w=cv.clientWidth,h=cv.clientHeight; if(!w||!h) return;
 rd.setSize(w,h,false); cam.aspect=w/h; cam.updateProjectionMatrix();
 R=R0/Math.min(1,cam.aspect); if(!isFinite(dist)||dist<R*0.5||dist>R*5)dist=R; upd();}
addEventListener('resize',resize); resize(); preset('bird');
document.addEventListener('visibilitychange',()=>{if(!document.hidden){resize(); if(!isFinite(dist))preset('bird');}});
let T=0;
function applyExplode(){
  for(const gs of groups)for(const g of gs){g.obj.position.set(g.off[0]*T,g.off[1]*T,g.off[2]*T);}
  coverMesh.position.set(COVER_O[0]*T,COVER_O[1]*T,COVER_O[2]*T);}
document.getElementById('ex').oninput=e=>{T=e.target.value/100; applyExplode();};
let sel=-1;
function applySel(){
  groups.forEach((gs,i)=>gs.forEach(g=>{g.mat.opacity=(sel<0||sel===i)?1:0.2;}));
  coverMesh.material.opacity=(sel<0||sel===7)?0.3:0.06;
  document.querySelectorAll('#parts .p').forEach((el,i)=>el.classList.toggle('on',i===sel));}
const partsEl=document.getElementById('parts');
const esc=s=>String(s).replace(/[&<>]/g,c=>'&#'+c.charCodeAt(0)+';');
PARTS.forEach((p,i)=>{const d=document.createElement('div'); d.className='p';
  d.innerHTML='<b>'+esc(p.label)+'</b>'+(p.lines.length?p.lines.map(l=>esc(l.n+' '+l.s+' '+l.q+l.u)).join('<br>'):'—');
  d.onclick=()=>{sel=(sel===i)?-1:i; applySel();}; partsEl.appendChild(d);});
document.getElementById('all').onclick=()=>{sel=-1; applySel(); T=0; document.getElementById('ex').value=0; applyExplode();};
let asmT0=0,asmOn=false;
document.getElementById('asm').onclick=()=>{sel=-1; applySel(); asmOn=true; asmT0=performance.now();};
function tickAsm(now){if(!asmOn)return; const step=0.7,el=(now-asmT0)/1000;
  ORDER.forEach((pi,k)=>{const a=Math.min(1,Math.max(0,(el-k*step)/step));
    const t=1-a; if(pi===7){coverMesh.material.opacity=0.3*a; coverMesh.position.set(COVER_O[0]*t,COVER_O[1]*t,COVER_O[2]*t);}
    else groups[pi].forEach(g=>{g.mat.opacity=a; g.obj.position.set(g.off[0]*t,g.off[1]*t,g.off[2]*t);});});
  if(el>ORDER.length*step){asmOn=false; T=0; document.getElementById('ex').value=0; applyExplode(); applySel();}}
(function loop(now){tickAsm(now); rd.render(sc,cam); requestAnimationFrame(loop);})(0);";
}
