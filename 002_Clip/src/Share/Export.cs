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
    static byte[] Png(BitmapSource s)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(s));
        using var m = new MemoryStream();
        enc.Save(m);
        return m.ToArray();
    }

    static string Esc(string? s) =>
        System.Security.SecurityElement.Escape(s ?? "") ?? "";

    // ---------- .docx ----------

    public static void Docx(string path, string title, string? subtitle, IReadOnlyList<DocBlock> blocks)
    {
        var images = new List<(string rel, byte[] png, int out_w, int out_h)>();

        var body = new System.Text.StringBuilder();
        body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Title\"/></w:pPr><w:r><w:t>{Esc(title)}</w:t></w:r></w:p>");
        if (!string.IsNullOrWhiteSpace(subtitle))
            body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Subtitle\"/></w:pPr><w:r><w:t>{Esc(subtitle)}</w:t></w:r></w:p>");
        foreach (var b in blocks)
        {
            body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>{Esc(b.Title)}</w:t></w:r></w:p>");
            if (!string.IsNullOrWhiteSpace(b.Note))
                body.Append($"<w:p><w:r><w:t xml:space=\"preserve\">{Esc(b.Note)}</w:t></w:r></w:p>");
            var png = Png(b.Image);
            int n = images.Count + 1;
            images.Add(($"image{n}", png, 0, 0));
            long max = 6000000, cx = max, cy = (long)(max * b.Image.PixelHeight / (double)b.Image.PixelWidth);
            if (cy > 8200000) { cy = 8200000; cx = (long)(cy * b.Image.PixelWidth / (double)b.Image.PixelHeight); }
            body.Append(@$"<w:p><w:r><w:drawing><wp:inline distT=""0"" distB=""0"" distL=""0"" distR=""0"" xmlns:wp=""http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing""><wp:extent cx=""{cx}"" cy=""{cy}""/><wp:docPr id=""{n}"" name=""{n}""/><a:graphic xmlns:a=""http://schemas.openxmlformats.org/drawingml/2006/main""><a:graphicData uri=""http://schemas.openxmlformats.org/drawingml/2006/picture""><pic:pic xmlns:pic=""http://schemas.openxmlformats.org/drawingml/2006/picture""><pic:nvPicPr><pic:cNvPr id=""{n}"" name=""{n}""/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=""rId{n}"" xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships""/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=""0"" y=""0""/><a:ext cx=""{cx}"" cy=""{cy}""/></a:xfrm><a:prstGeom prst=""rect""><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
            body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
        }
        // sectPr last
        body.Append("<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/><w:pgMar w:top=\"1080\" w:right=\"1080\" w:bottom=\"1080\" w:left=\"1080\"/></w:sectPr>");

        const string ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        var documentXml = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"{ns}><w:body>{body}</w:body></w:document>";
        const string stylesXml = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><w:styles xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""><w:style w:type=""paragraph"" w:styleId=""Title""><w:name w:val=""Title""/><w:rPr><w:sz w:val=""44""/><w:color w:val=""1A3CB4""/></w:rPr></w:style><w:style w:type=""paragraph"" w:styleId=""Subtitle""><w:name w:val=""Subtitle""/><w:rPr><w:color w:val=""666666""/><w:sz w:val=""24""/></w:rPr></w:style><w:style w:type=""paragraph"" w:styleId=""Heading1""><w:name w:val=""heading 1""/><w:rPr><w:b/><w:sz w:val=""28""/></w:rPr></w:style></w:styles>";
        string relsImages = string.Join("", images.Select((im, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/{im.rel}.png\"/>"));
        var relsXml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId100\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" + relsImages + "</Relationships>";
        const string contentTypesXml = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/><Default Extension=""xml"" ContentType=""application/xml""/><Default Extension=""png"" ContentType=""image/png""/><Override PartName=""/word/document.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml""/><Override PartName=""/word/styles.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml""/></Types>";

        var entries = new List<(string name, byte[] bytes)>
        {
            ("[Content_Types].xml", System.Text.Encoding.UTF8.GetBytes(contentTypesXml)),
            ("word/styles.xml", System.Text.Encoding.UTF8.GetBytes(stylesXml)),
            ("word/document.xml", System.Text.Encoding.UTF8.GetBytes(documentXml)),
            ("word/_rels/document.xml.rels", System.Text.Encoding.UTF8.GetBytes(relsXml)),
            ("_rels/.rels", System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"/word/document.xml\"/></Relationships>"))
        };
        foreach (var im in images) entries.Add(($"word/media/{im.rel}.png", im.png));
        Zip.Create(path, entries);
    }

    // ---------- .pptx ----------

    public static void Pptx(string path, string title, IReadOnlyList<DocBlock> slides)
    {
        var media = new List<(string name, byte[] png)>();
        const int W = 12192000, H = 6858000;
        var slideEntries = new List<(string name, byte[] bytes)>();
        var relEntries = new List<(string name, byte[] bytes)>();

        // Title slide
        slideEntries.Add(("slide1.xml", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sld xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:cSld><p:spTree><p:sp><p:nvSpPr><p:cNvPr id=\"1\" name=\"Title\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"914400\" y=\"2100000\"/><a:ext cx=\"12192000\" cy=\"1100000\"/></a:xfrm></p:spPr><p:txBody><a:bodyPr anchor=\"t\"/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"4400\" b=\"1\"><a:solidFill><a:srgbClr val=\"1A3CB4\"/></a:solidFill></a:rPr><a:t>{Esc(title)}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>")));
        relEntries.Add(("slide1.xml.rels", System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"/>")));

        for (int i = 0; i < slides.Count; i++)
        {
            var b = slides[i];
            int n = i + 2;
            var png = Png(b.Image);
            media.Add(($"image{n}.png", png));

            long maxW = W - 1800000, maxH = H - 1800000 - (b.Note != null ? 1800000 : 600000);
            double s = Math.Min(maxW / (double)b.Image.PixelWidth, maxH / (double)b.Image.PixelHeight);
            var cx = (long)(b.Image.PixelWidth * s);
            var cy = (long)(b.Image.PixelHeight * s);
            var px = (W - cx) / 2;
            long py = 600000 + (maxH - cy) / 2;
            string captionXml = string.IsNullOrWhiteSpace(b.Note) ? "" : $"<p:sp><p:nvSpPr><p:cNvPr id=\"3\" name=\"Note\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"{px}\" y=\"{py + cy + 80000}\"/><a:ext cx=\"{cx}\" cy=\"400000\"/></a:xfrm></p:spPr><p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"1600\"><a:solidFill><a:srgbClr val=\"888888\"/></a:solidFill></a:rPr><a:t>{Esc(b.Note)}</a:t></a:r></a:p></p:txBody></p:sp>";

            slideEntries.Add(($"slide{n}.xml", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sld xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:cSld><p:spTree><p:sp><p:nvSpPr><p:cNvPr id=\"1\" name=\"Title\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"457200\" y=\"250000\"/><a:ext cx=\"11277600\" cy=\"400000\"/></a:xfrm></p:spPr><p:txBody><a:bodyPr anchor=\"t\"/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"2200\" b=\"1\"/><a:t>{Esc(b.Title)}</a:t></a:r></a:p></p:txBody></p:sp><p:pic><p:nvPicPr><p:cNvPr id=\"2\" name=\"Image{n}\"/><p:cNvPicPr/><p:nvPr/></p:nvPicPr><p:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill><p:spPr><a:xfrm><a:off x=\"{px}\" y=\"{py}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>{captionXml}</p:spTree></p:cSld></p:sld>")));
            relEntries.Add(($"slide{n}.xml.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image{n}.png\"/></Relationships>")));
        }

        var total = slides.Count + 1;
        var overrides = string.Join("", Enumerable.Range(1, total).Select(n => $"<Override PartName=\"/ppt/slides/slide{n}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slide+xml\"/>"));
        var ct = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Override PartName=\"/ppt/presentation.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml\"/><Override PartName=\"/ppt/slideLayouts/slideLayout6.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slideLayout+xml\"/>{overrides}</Types>";

        var layout6 = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sldLayout xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" type=\"blank\" preserve=\"1\"><p:cSld name=\"Blank\"/><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>";
        var layoutRels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideMaster\" Target=\"/word/.\"/></Relationships>";

        var slideIds = string.Join("", Enumerable.Range(1, total).Select(n => $"<p:sldId id=\"{255 + n}\" r:id=\"rId{n}\"/>"));
        var pres = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:presentation xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:sldIdLst>{slideIds}</p:sldIdLst><p:sldSz cx=\"{W}\" cy=\"{H}\" type=\"screen16x9\"/></p:presentation>";
        var presRels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId100\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideLayout\" Target=\"slideLayouts/slideLayout6.xml\"/>" + string.Join("", Enumerable.Range(1, total).Select(n => $"<Relationship Id=\"rId{n}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide\" Target=\"slides/slide{n}.xml\"/>")) + "</Relationships>";

        var entries = new List<(string name, byte[] bytes)>
        {
            ("[Content_Types].xml", System.Text.Encoding.UTF8.GetBytes(ct)),
            ("ppt/presentation.xml", System.Text.Encoding.UTF8.GetBytes(pres)),
            ("ppt/_rels/presentation.xml.rels", System.Text.Encoding.UTF8.GetBytes(presRels)),
            ("ppt/slideLayouts/slideLayout6.xml", System.Text.Encoding.UTF8.GetBytes(layout6)),
            ("ppt/slideLayouts/_rels/slideLayout6.xml.rels", System.Text.Encoding.UTF8.GetBytes(layoutRels)),
        };
        entries.AddRange(slideEntries);
        entries.AddRange(relEntries.Select(r => ($"ppt/slides/_rels/{r.name}", r.bytes)));
        entries.AddRange(media.Select(m => ($"ppt/media/{m.name}", m.png)));
        Zip.Create(path, entries);
    }

    // ---------- .xlsx ----------

    public static void Xlsx(string path, string title, IReadOnlyList<DocBlock> rows)
    {
        // One sheet per capture, with its picture and its text (title, blurb).
        var sheets = new List<(string name, string title, byte[] png, string blurb)>();
        for (int r = 0; r < rows.Count; r++)
        {
            var b = rows[r];
            var name = System.Text.RegularExpressions.Regex.Replace(b.Title, @"[\\/*?:\[\]]", "").Trim();
            name = name.Length == 0 ? $"Capture {r + 1}" : name[..Math.Min(28, name.Length)];
            sheets.Add((name, b.Title, Png(b.Image), b.Note ?? ""));
        }

        var entries = new List<(string name, byte[] bytes)>();

        // [Content_Types].xml
        var overrides = string.Join("", Enumerable.Range(1, sheets.Count).Select(i => $"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"));
        string ct = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>{overrides}</Types>";
        long cxE = 5200000;
        long cyE = 3900000;

        for (int s = 0; s < sheets.Count; s++)
        {
            var sh = sheets[s];
            int pos = s + 1;
            entries.Add(($"xl/worksheets/sheet{pos}.xml", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c></row><row r=\"2\"><c r=\"B2\" t=\"s\"><v>1</v></c></row><row r=\"4\"><c r=\"B4\" t=\"s\"><v>2</v></c></row></sheetData><drawing xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"rId{pos}\"/></worksheet>")));
            var drawing = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><xdr:twoCellAnchor><xdr:from><xdr:col>1</xdr:col></xdr:from><xdr:to><xdr:col>1</xdr:col></xdr:to><xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"{pos}\" name=\"Pic{pos}\"/><xdr:cNvPicPr/></xdr:nvPicPr><xdr:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill><xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cxE}\" cy=\"{cyE}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic><xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>";
            entries.Add(($"xl/drawings/drawing{pos}.xml", System.Text.Encoding.UTF8.GetBytes(drawing)));
            entries.Add(($"xl/drawings/xdrawing{pos}.xml", System.Text.Encoding.UTF8.GetBytes(drawing)));
            entries.Add(($"xl/drawings/_rels/xdrawing{pos}.xml.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image{pos}.png\"/></Relationships>")));
            entries.Add(($"xl/worksheets/_rels/sheet{pos}.xml.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId{pos}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing{pos}.xml\"/></Relationships>")));
            entries.Add(($"xl/media/image{pos}.png", sh.png));
        }

        // shared strings + workbook
        var allStrings = sheets.SelectMany(sh => new[] { sh.title, sh.blurb }).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        var sst = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" count=\"{allStrings.Count + sheets.Count}\" uniqueCount=\"{allStrings.Count + sheets.Count}\">" + string.Join("", allStrings.Select(x => $"<si><t xml:space=\"preserve\">{Esc(x)}</t></si>")) + "</sst>";

        var sheetsXml = string.Join("", sheets.Select((sh, i) => $"<sheet name=\"{sh.name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>"));
        var wb = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>{sheetsXml}</sheets></workbook>";
        var wbRel = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{string.Join("", sheets.Select((sh, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"))}</Relationships>";

        entries.Add(("[Content_Types].xml", System.Text.Encoding.UTF8.GetBytes(ct)));
        entries.Add(("xl/workbook.xml", System.Text.Encoding.UTF8.GetBytes(wb)));
        entries.Add(("xl/_rels/workbook.xml.rels", System.Text.Encoding.UTF8.GetBytes(wbRel)));
        entries.Add(("xl/sharedStrings.xml", System.Text.Encoding.UTF8.GetBytes(sst)));
        Zip.Create(path, entries);
    }
}
