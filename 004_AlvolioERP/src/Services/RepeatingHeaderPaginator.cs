/*
 * Wraps another paginator and stamps a prepared header drawing onto every page it returns. Page
 * count, size and source are left to the inner paginator. The header is moved by a fixed offset
 * and added as a second visual above the page content.
 */
namespace Alvolio.ERP.Services;

/// <summary>내부 paginator의 각 페이지 위에 표제목 DrawingGroup을 offset 위치에 덧그리는 paginator.</summary>
public sealed class RepeatingHeaderPaginator : System.Windows.Documents.DocumentPaginator
{
    private readonly System.Windows.Documents.DocumentPaginator _inner;
    private readonly System.Windows.Media.DrawingGroup _header;
    private readonly System.Windows.Point _offset;

    public RepeatingHeaderPaginator(System.Windows.Documents.DocumentPaginator inner,
        System.Windows.Media.DrawingGroup header, System.Windows.Point offset)
    {
        _inner = inner;
        _header = header;
        _offset = offset;
    }

    public override bool IsPageCountValid => _inner.IsPageCountValid;

    /// <summary>
    /// Page count and size are forwarded, so the inner paginator's layout alone decides where pages
    /// break.
    /// </summary>
    public override int PageCount => _inner.PageCount;

    public override System.Windows.Size PageSize
    {
        get => _inner.PageSize;
        set => _inner.PageSize = value;
    }

    public override System.Windows.Documents.IDocumentPaginatorSource Source => _inner.Source;

    public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
    {
        var page = _inner.GetPage(pageNumber);
        // The Missing sentinel is passed back unwrapped, so callers can still recognise it by
        // reference.
        if (ReferenceEquals(page, System.Windows.Documents.DocumentPage.Missing)) return page;

        var container = new System.Windows.Media.ContainerVisual();
        container.Children.Add(page.Visual);

        var headerVisual = new System.Windows.Media.DrawingVisual();
        using (var dc = headerVisual.RenderOpen())
        {
            dc.PushTransform(new System.Windows.Media.TranslateTransform(_offset.X, _offset.Y));
            dc.DrawDrawing(_header);
            dc.Pop();
        }
        // The header is added after page.Visual, so it renders on top of anything the inner page
        // draws in that area.
        container.Children.Add(headerVisual);

        // The inner page's size, bleed box and content box are kept, so only the drawn content
        // changes.
        return new System.Windows.Documents.DocumentPage(container, page.Size, page.BleedBox, page.ContentBox);
    }
}
