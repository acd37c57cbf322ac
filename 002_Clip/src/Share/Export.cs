/*
 * Writes a list of captures as Office Open XML packages: word-processing (.docx), presentation
 * (.pptx) and spreadsheet (.xlsx). Each XML part is built as a string, and the parts are handed as
 * named byte entries to Zip.Create. Every DocBlock image is encoded to PNG and placed in the
 * package's media folder. Relationship files link the parts, and their ids must match the r:embed
 * and r:id values written in the XML. [Content_Types].xml declares every part's type. Text passes
 * through Esc, and sizes are in EMUs, 914,400 per inch.
 */
using Clip.Library;
using Clip.Model;
using Clip.Render;
using System.Windows.Media.Imaging;

namespace Clip.Share;

/// <summary>One capture in a document: title, optional blurb, image pixels.</summary>
public record DocBlock(string Title, string? Note, BitmapSource Image);

/// <summary>Builds .docx, .pptx and .xlsx from captures. Real OOXML zips — Word,
/// PowerPoint and Excel open them as native files (not HTML rebranded). A
/// Snagit-style "insert captures into a document" export.</summary>
public static class OfficeWriter
{
    /// <summary>
    /// Encodes the bitmap as a single PNG frame and returns the bytes.
    /// </summary>
    static byte[] Png(BitmapSource s)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(s));
        using var m = new MemoryStream();
        enc.Save(m);
        return m.ToArray();
    }

    /// <summary>
    /// Replaces &lt;, &gt;, &amp;, quotes and apostrophes with XML entities so text can go inside
    /// elements and attributes. Null becomes an empty string.
    /// </summary>
    static string Esc(string? s) =>
        System.Security.SecurityElement.Escape(s ?? "") ?? "";

    // ---------- .docx ----------

    public static void Docx(string path, string title, string? subtitle, IReadOnlyList<DocBlock> blocks)
    {
        // One entry per embedded image. Its 1-based position n gives the media name image{n} and
        // the relationship id rId{n}.
        var images = new List<(string rel, byte[] png, int out_w, int out_h)>();

        var body = new System.Text.StringBuilder();
        // The style ids Title, Subtitle and Heading1 must match the ids defined in stylesXml.
        body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Title\"/></w:pPr><w:r><w:t>{Esc(title)}</w:t></w:r></w:p>");
        // The subtitle paragraph is written only when the subtitle is not blank.
        if (!string.IsNullOrWhiteSpace(subtitle))
            body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Subtitle\"/></w:pPr><w:r><w:t>{Esc(subtitle)}</w:t></w:r></w:p>");
        foreach (var b in blocks)
        {
            // Each block writes a heading, an optional note, the picture and a page break, so each
            // capture starts a new page.
            body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>{Esc(b.Title)}</w:t></w:r></w:p>");
            if (!string.IsNullOrWhiteSpace(b.Note))
                body.Append($"<w:p><w:r><w:t xml:space=\"preserve\">{Esc(b.Note)}</w:t></w:r></w:p>");
            var png = Png(b.Image);
            // n is used for the media file name, the drawing ids and rId{n}, and relsImages
            // numbers images the same way. All of these must stay in step.
            int n = images.Count + 1;
            images.Add(($"image{n}", png, 0, 0));
            // The width is fixed at 6,000,000 EMU and the height follows the aspect ratio:
            // 1600×900 gives cy = 3,375,000. Above 8,200,000 the height is capped and the width
            // shrunk: 800×1600 gives cy 12,000,000, which becomes 8,200,000 with cx 4,100,000.
            long max = 6000000, cx = max, cy = (long)(max * b.Image.PixelHeight / (double)b.Image.PixelWidth);
            if (cy > 8200000) { cy = 8200000; cx = (long)(cy * b.Image.PixelWidth / (double)b.Image.PixelHeight); }
            // The wp:extent and the a:ext inside xfrm carry the same cx and cy. r:embed="rId{n}"
            // points at this image's relationship.
            body.Append(@$"<w:p><w:r><w:drawing><wp:inline distT=""0"" distB=""0"" distL=""0"" distR=""0"" xmlns:wp=""http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing""><wp:extent cx=""{cx}"" cy=""{cy}""/><wp:docPr id=""{n}"" name=""{n}""/><a:graphic xmlns:a=""http://schemas.openxmlformats.org/drawingml/2006/main""><a:graphicData uri=""http://schemas.openxmlformats.org/drawingml/2006/picture""><pic:pic xmlns:pic=""http://schemas.openxmlformats.org/drawingml/2006/picture""><pic:nvPicPr><pic:cNvPr id=""{n}"" name=""{n}""/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=""rId{n}"" xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships""/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=""0"" y=""0""/><a:ext cx=""{cx}"" cy=""{cy}""/></a:xfrm><a:prstGeom prst=""rect""><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
            body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
        }
        // sectPr last
        body.Append("<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/><w:pgMar w:top=\"1080\" w:right=\"1080\" w:bottom=\"1080\" w:left=\"1080\"/></w:sectPr>");

        // The constant ends with a closing quote and an xmlns:r declaration. Inserted inside
        // xmlns:w="..." in documentXml, it closes the w attribute and adds the r namespace.
        const string ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        var documentXml = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"{ns}><w:body>{body}</w:body></w:document>";
        // Font sizes are in half-points, so 44 is 22 pt, 24 is 12 pt and 28 is 14 pt.
        const string stylesXml = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><w:styles xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""><w:style w:type=""paragraph"" w:styleId=""Title""><w:name w:val=""Title""/><w:rPr><w:sz w:val=""44""/><w:color w:val=""1A3CB4""/></w:rPr></w:style><w:style w:type=""paragraph"" w:styleId=""Subtitle""><w:name w:val=""Subtitle""/><w:rPr><w:color w:val=""666666""/><w:sz w:val=""24""/></w:rPr></w:style><w:style w:type=""paragraph"" w:styleId=""Heading1""><w:name w:val=""heading 1""/><w:rPr><w:b/><w:sz w:val=""28""/></w:rPr></w:style></w:styles>";
        // Relationship rId{i+1} targets media/image{i+1}.png, matching the numbering used in the
        // body.
        string relsImages = string.Join("", images.Select((im, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/{im.rel}.png\"/>"));
        // The styles relationship uses rId100. Image ids run from rId1 upward, so rId100 stays
        // distinct while a document holds fewer than 100 images.
        var relsXml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId100\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" + relsImages + "</Relationships>";
        // Defaults cover .rels, .xml and .png by extension; overrides give the types of the main
        // document and styles parts.
        const string contentTypesXml = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/><Default Extension=""xml"" ContentType=""application/xml""/><Default Extension=""png"" ContentType=""image/png""/><Override PartName=""/word/document.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml""/><Override PartName=""/word/styles.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml""/></Types>";

        // _rels/.rels points at /word/document.xml, the entry point a reader opens first.
        var entries = new List<(string name, byte[] bytes)>
        {
            ("[Content_Types].xml", System.Text.Encoding.UTF8.GetBytes(contentTypesXml)),
            ("word/styles.xml", System.Text.Encoding.UTF8.GetBytes(stylesXml)),
            ("word/document.xml", System.Text.Encoding.UTF8.GetBytes(documentXml)),
            ("word/_rels/document.xml.rels", System.Text.Encoding.UTF8.GetBytes(relsXml)),
            ("_rels/.rels", System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"/word/document.xml\"/></Relationships>"))
        };
        // Images go under word/media, where the document's relationships point.
        foreach (var im in images) entries.Add(($"word/media/{im.rel}.png", im.png));
        Zip.Create(path, entries);
    }

    // ---------- .pptx ----------

    /// The package's pointer to its main part: without it no reader finds the document.
    static (string, byte[]) PackageRels(string main) => ("_rels/.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"{main}\"/></Relationships>"));

    // PowerPoint opens a deck only with a slide master (and its theme) behind the layout, and a group header in each shape tree.
    const string Grp = "<p:nvGrpSpPr><p:cNvPr id=\"100\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
    /// <summary>
    /// Each slide's rels give the layout id rId9. This keeps it distinct from rId1, which picture
    /// slides use for their image.
    /// </summary>
    const string ToLayout = "<Relationship Id=\"rId9\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideLayout\" Target=\"../slideLayouts/slideLayout6.xml\"/>";
    /// <summary>
    /// The master has an empty shape tree, a colour map and one layout entry. Its r:id rId1
    /// resolves to slideLayout6 through the master's rels file in Pptx.
    /// </summary>
    const string Master = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sldMaster xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:cSld><p:spTree>" + Grp + "</p:spTree></p:cSld><p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/><p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>";
    /// <summary>
    /// Built once. The colour scheme comes from the space-separated string read in pairs by
    /// Chunk(2), so "dk1 000000" becomes &lt;a:dk1&gt;&lt;a:srgbClr
    /// val="000000"/&gt;&lt;/a:dk1&gt;. Both major and minor fonts name one typeface. Each format
    /// list repeats its single style three times.
    /// </summary>
    static readonly string Theme = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Prap\"><a:themeElements><a:clrScheme name=\"Prap\">"
        + string.Concat("dk1 000000 lt1 FFFFFF dk2 1F2937 lt2 F3F4F6 accent1 1A3CB4 accent2 E5484D accent3 30A46C accent4 F5A524 accent5 8E4EC6 accent6 0091FF hlink 1A3CB4 folHlink 8E4EC6".Split(' ').Chunk(2).Select(c => $"<a:{c[0]}><a:srgbClr val=\"{c[1]}\"/></a:{c[0]}>"))
        + "</a:clrScheme><a:fontScheme name=\"Prap\">" + string.Concat(new[] { "majorFont", "minorFont" }.Select(f => $"<a:{f}><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:{f}>"))
        + "</a:fontScheme><a:fmtScheme name=\"Prap\">" + string.Concat(new[] { ("fillStyleLst", "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>"), ("lnStyleLst", "<a:ln><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>"),
            ("effectStyleLst", "<a:effectStyle><a:effectLst/></a:effectStyle>"), ("bgFillStyleLst", "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>") }.Select(x => $"<a:{x.Item1}>{x.Item2}{x.Item2}{x.Item2}</a:{x.Item1}>"))
        + "</a:fmtScheme></a:themeElements></a:theme>";

    public static void Pptx(string path, string title, IReadOnlyList<DocBlock> slides)
    {
        var media = new List<(string name, byte[] png)>();
        // The slide size in EMU, declared as screen16x9 in presentation.xml: 13.33 by 7.5 inches.
        const int W = 12192000, H = 6858000;
        var slideEntries = new List<(string name, byte[] bytes)>();
        var relEntries = new List<(string name, byte[] bytes)>();

        // Title slide
        slideEntries.Add(("slide1.xml", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sld xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:cSld><p:spTree>{Grp}<p:sp><p:nvSpPr><p:cNvPr id=\"1\" name=\"Title\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"914400\" y=\"2100000\"/><a:ext cx=\"12192000\" cy=\"1100000\"/></a:xfrm></p:spPr><p:txBody><a:bodyPr anchor=\"t\"/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"4400\" b=\"1\"><a:solidFill><a:srgbClr val=\"1A3CB4\"/></a:solidFill></a:rPr><a:t>{Esc(title)}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>")));
        // The title slide has no picture, so its rels hold only the layout link.
        relEntries.Add(("slide1.xml.rels", System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + ToLayout + "</Relationships>")));

        for (int i = 0; i < slides.Count; i++)
        {
            var b = slides[i];
            // Slide numbers start at 2 because slide1 is the title slide.
            int n = i + 2;
            var png = Png(b.Image);
            media.Add(($"image{n}.png", png));

            // The picture area leaves 1,800,000 EMU of width and a height margin, plus 1,800,000
            // more when there is a note or 600,000 without one. Without a note this gives maxW
            // 10,392,000 and maxH 4,458,000.
            long maxW = W - 1800000, maxH = H - 1800000 - (b.Note != null ? 1800000 : 600000);
            // The smaller ratio makes the picture fit both ways, and it can enlarge small images.
            // For example, 1600×900 without a note gives s = min(6495, 4953.3), so cx ≈ 7,925,333
            // and cy = 4,458,000.
            double s = Math.Min(maxW / (double)b.Image.PixelWidth, maxH / (double)b.Image.PixelHeight);
            var cx = (long)(b.Image.PixelWidth * s);
            var cy = (long)(b.Image.PixelHeight * s);
            // The picture is centred horizontally, and vertically within the area that starts
            // 600,000 EMU down. In the example above, px ≈ 2,133,333 and py = 600,000.
            var px = (W - cx) / 2;
            long py = 600000 + (maxH - cy) / 2;
            // The note box sits 80,000 EMU below the picture, is as wide as the picture and
            // 400,000 tall. Its text is 16 pt, since sz is in hundredths of a point.
            string captionXml = string.IsNullOrWhiteSpace(b.Note) ? "" : $"<p:sp><p:nvSpPr><p:cNvPr id=\"3\" name=\"Note\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"{px}\" y=\"{py + cy + 80000}\"/><a:ext cx=\"{cx}\" cy=\"400000\"/></a:xfrm></p:spPr><p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"1600\"><a:solidFill><a:srgbClr val=\"888888\"/></a:solidFill></a:rPr><a:t>{Esc(b.Note)}</a:t></a:r></a:p></p:txBody></p:sp>";

            slideEntries.Add(($"slide{n}.xml", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sld xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:cSld><p:spTree>{Grp}<p:sp><p:nvSpPr><p:cNvPr id=\"1\" name=\"Title\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"457200\" y=\"250000\"/><a:ext cx=\"11277600\" cy=\"400000\"/></a:xfrm></p:spPr><p:txBody><a:bodyPr anchor=\"t\"/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"2200\" b=\"1\"/><a:t>{Esc(b.Title)}</a:t></a:r></a:p></p:txBody></p:sp><p:pic><p:nvPicPr><p:cNvPr id=\"2\" name=\"Image{n}\"/><p:cNvPicPr/><p:nvPr/></p:nvPicPr><p:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill><p:spPr><a:xfrm><a:off x=\"{px}\" y=\"{py}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>{captionXml}</p:spTree></p:cSld></p:sld>")));
            // rId1 resolves to this slide's image, matching r:embed in its picture, and the layout
            // link follows it.
            relEntries.Add(($"slide{n}.xml.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image{n}.png\"/>" + ToLayout + "</Relationships>")));
        }

        // The total includes the title slide, so slides.Count + 1 slide parts are declared.
        var total = slides.Count + 1;
        var overrides = string.Join("", Enumerable.Range(1, total).Select(n => $"<Override PartName=\"/ppt/slides/slide{n}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slide+xml\"/>"));
        var ct = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Override PartName=\"/ppt/presentation.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml\"/><Override PartName=\"/ppt/slideLayouts/slideLayout6.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slideLayout+xml\"/><Override PartName=\"/ppt/slideMasters/slideMaster1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slideMaster+xml\"/><Override PartName=\"/ppt/theme/theme1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.theme+xml\"/>{overrides}</Types>";

        // A blank layout with an empty shape tree that takes the master's colour mapping. Its rels
        // point back to the master.
        var layout6 = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sldLayout xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" type=\"blank\" preserve=\"1\"><p:cSld name=\"Blank\"><p:spTree>" + Grp + "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>";
        var layoutRels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideMaster\" Target=\"../slideMasters/slideMaster1.xml\"/></Relationships>";

        // Slide ids start at 256. Each slide's r:id rId{n} matches presRels, where the master uses
        // rId100 and the theme rId101; these stay distinct while there are fewer than 100 slides.
        var slideIds = string.Join("", Enumerable.Range(1, total).Select(n => $"<p:sldId id=\"{255 + n}\" r:id=\"rId{n}\"/>"));
        var pres = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:presentation xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId100\"/></p:sldMasterIdLst><p:sldIdLst>{slideIds}</p:sldIdLst><p:sldSz cx=\"{W}\" cy=\"{H}\" type=\"screen16x9\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>";
        var presRels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId100\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideMaster\" Target=\"slideMasters/slideMaster1.xml\"/><Relationship Id=\"rId101\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme\" Target=\"theme/theme1.xml\"/>" + string.Join("", Enumerable.Range(1, total).Select(n => $"<Relationship Id=\"rId{n}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide\" Target=\"slides/slide{n}.xml\"/>")) + "</Relationships>";

        var entries = new List<(string name, byte[] bytes)>
        {
            ("[Content_Types].xml", System.Text.Encoding.UTF8.GetBytes(ct)),
            ("ppt/presentation.xml", System.Text.Encoding.UTF8.GetBytes(pres)),
            ("ppt/_rels/presentation.xml.rels", System.Text.Encoding.UTF8.GetBytes(presRels)),
            ("ppt/slideLayouts/slideLayout6.xml", System.Text.Encoding.UTF8.GetBytes(layout6)),
            ("ppt/slideLayouts/_rels/slideLayout6.xml.rels", System.Text.Encoding.UTF8.GetBytes(layoutRels)),
            ("ppt/slideMasters/slideMaster1.xml", System.Text.Encoding.UTF8.GetBytes(Master)),
            ("ppt/slideMasters/_rels/slideMaster1.xml.rels", System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideLayout\" Target=\"../slideLayouts/slideLayout6.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme\" Target=\"../theme/theme1.xml\"/></Relationships>")),
            ("ppt/theme/theme1.xml", System.Text.Encoding.UTF8.GetBytes(Theme)),
            PackageRels("ppt/presentation.xml"),
        };
        // Slides, their rels and the media go under ppt/, at the paths the relationships and
        // content types name.
        entries.AddRange(slideEntries.Select(s => ($"ppt/slides/{s.name}", s.bytes)));
        entries.AddRange(relEntries.Select(r => ($"ppt/slides/_rels/{r.name}", r.bytes)));
        entries.AddRange(media.Select(m => ($"ppt/media/{m.name}", m.png)));
        Zip.Create(path, entries);
    }

    // ---------- .xlsx ----------

    public static void Xlsx(string path, string title, IReadOnlyList<DocBlock> rows)
    {
        // One sheet per capture, with its picture and its text (title, blurb).
        var sheets = new List<(string name, string title, byte[] png, string blurb, double ratio)>();
        for (int r = 0; r < rows.Count; r++)
        {
            var b = rows[r];
            // Removes \ / * ? : [ and ], which are not allowed in sheet names.
            var name = System.Text.RegularExpressions.Regex.Replace(b.Title, @"[\\/*?:\[\]]", "").Trim();
            // An empty result becomes "Capture {r+1}"; any other name is cut to 28 characters.
            name = name.Length == 0 ? $"Capture {r + 1}" : name[..Math.Min(28, name.Length)];
            // A name already used, ignoring case, is cut to 22 characters and numbered by
            // position. For example, two captures titled "Login" at r = 0 and r = 1 give "Login"
            // and "Login (2)".
            if (sheets.Any(x => x.name.Equals(name, StringComparison.OrdinalIgnoreCase))) name = $"{name[..Math.Min(22, name.Length)]} ({r + 1})";   // Excel refuses two sheets of one name
            // ratio is height over width, used to size the picture in its drawing.
            sheets.Add((name, b.Title, Png(b.Image), b.Note ?? "", b.Image.PixelHeight / (double)b.Image.PixelWidth));
        }

        var entries = new List<(string name, byte[] bytes)>();

        // [Content_Types].xml
        var overrides = string.Join("", Enumerable.Range(1, sheets.Count).Select(i => $"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"));
        // The content types list each sheet and its drawing by number. It is built before the loop
        // and added with the workbook parts at the end.
        string ct = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\"/>{overrides}{string.Concat(sheets.Select((_, i) => $"<Override PartName=\"/xl/drawings/drawing{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>"))}</Types>";
        // Every picture is 5,200,000 EMU wide, and its height is cxE × ratio. For example, a ratio
        // of 0.5625 gives 2,925,000.
        long cxE = 5200000;

        for (int s = 0; s < sheets.Count; s++)
        {
            var sh = sheets[s];
            int pos = s + 1;
            // A1 shows shared string 0, the workbook title. B2 shows string 1 + 2s, the capture
            // title, and B4 shows string 2 + 2s, the blurb. For s = 1 these are strings 3 and 4.
            // The drawing's r:id rId{pos} matches the sheet's rels written below.
            entries.Add(($"xl/worksheets/sheet{pos}.xml", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c></row><row r=\"2\"><c r=\"B2\" t=\"s\"><v>{1 + 2 * s}</v></c></row><row r=\"4\"><c r=\"B4\" t=\"s\"><v>{2 + 2 * s}</v></c></row></sheetData><drawing xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"rId{pos}\"/></worksheet>")));
            // The picture is anchored at zero-based column 1, row 5, which is cell B6, with a
            // fixed extent.
            var drawing = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><xdr:oneCellAnchor><xdr:from><xdr:col>1</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>5</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:ext cx=\"{cxE}\" cy=\"{(long)(cxE * sh.ratio)}\"/><xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"{pos}\" name=\"Pic{pos}\"/><xdr:cNvPicPr/></xdr:nvPicPr><xdr:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill><xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cxE}\" cy=\"{(long)(cxE * sh.ratio)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic><xdr:clientData/></xdr:oneCellAnchor></xdr:wsDr>";
            entries.Add(($"xl/drawings/drawing{pos}.xml", System.Text.Encoding.UTF8.GetBytes(drawing)));
            // In each drawing's rels, rId1 resolves to that sheet's own image{pos}.png.
            entries.Add(($"xl/drawings/_rels/drawing{pos}.xml.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image{pos}.png\"/></Relationships>")));
            entries.Add(($"xl/worksheets/_rels/sheet{pos}.xml.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId{pos}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing{pos}.xml\"/></Relationships>")));
            entries.Add(($"xl/media/image{pos}.png", sh.png));
        }

        // shared strings + workbook
        var allStrings = sheets.SelectMany(sh => new[] { sh.title, sh.blurb }).Prepend(title).ToList();   // string 0, then two per sheet, as the cells count them
        // Strings are not deduplicated, so count and uniqueCount are both the full list length.
        var sst = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" count=\"{allStrings.Count}\" uniqueCount=\"{allStrings.Count}\">" + string.Join("", allStrings.Select(x => $"<si><t xml:space=\"preserve\">{Esc(x)}</t></si>")) + "</sst>";

        // Sheet names are escaped. sheetId and rId follow the sheet's position, matching wbRel.
        var sheetsXml = string.Join("", sheets.Select((sh, i) => $"<sheet name=\"{Esc(sh.name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>"));
        var wb = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>{sheetsXml}</sheets></workbook>";
        // The shared-strings relationship takes the id after the last sheet, rId{sheets.Count +
        // 1}, so it never clashes with a sheet id.
        var wbRel = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{string.Join("", sheets.Select((sh, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"))}<Relationship Id=\"rId{sheets.Count + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings\" Target=\"sharedStrings.xml\"/></Relationships>";

        entries.Add(("[Content_Types].xml", System.Text.Encoding.UTF8.GetBytes(ct)));
        entries.Add(("xl/workbook.xml", System.Text.Encoding.UTF8.GetBytes(wb)));
        entries.Add(("xl/_rels/workbook.xml.rels", System.Text.Encoding.UTF8.GetBytes(wbRel)));
        entries.Add(("xl/sharedStrings.xml", System.Text.Encoding.UTF8.GetBytes(sst)));
        // The package root points at xl/workbook.xml.
        entries.Add(PackageRels("xl/workbook.xml"));
        Zip.Create(path, entries);
    }
}
