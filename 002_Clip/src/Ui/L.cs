/*
 * Resolves a single interface language, caches it, and rewrites English interface text in place by
 * exact lookup in a static table keyed by the English wording. Lang decides the language on its
 * first read, T looks up one string, and Translate walks a window's context menus, item
 * collections, visual tree and logical tree. It swaps titles, TextBlock text, string headers,
 * string content and string tooltips that match a key. Install has to run once at startup so that
 * every Window is translated on Loaded and every ContextMenu on Opened. When the language is
 * English, T and Translate return without changing anything.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Clip.Ui;

/// <summary>
/// Localisation — the whole app is English in the source; this translates the
/// chrome to German, French and Spanish at window-load time.
/// </summary>
/// <remarks>
/// The language comes from <c>AiSettings.Language</c>, and when that is empty it follows Windows.
///
/// The table maps an <b>exact</b> English string to a translation. A string is
/// either all of it translated or untouched — there is deliberately no
/// substring replacement.
///
/// Adding a language: extend <see cref="Languages"/>, <see cref="Lang"/> and <see cref="T"/>,
/// then add a column of translations per row (the order is <c>De, Fr, Es</c>).
/// </remarks>
public static class L
{
    /// <summary>
    /// Pairs each selectable code with the name shown for it. The empty code is the only entry that
    /// the Lang getter treats as following Windows, because string.IsNullOrEmpty sends it to the UI
    /// culture. Every non-empty code here survives the getter: "de", "fr" and "es" pass its check,
    /// and "en" ends up as "en" through the fallback. None of the five display names is a key in
    /// the table, so passing one through T returns it unchanged; "Deutsch" stays "Deutsch" in a
    /// French interface.
    /// </summary>
    public static readonly (string Code, string Name)[] Languages =
    {
        ("", "Windows language"),   // empty = follow the operating system
        ("en", "English"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
    };

    /// <summary>
    /// Holds the cached result of the Lang getter, where null means the language is not resolved
    /// yet. Once the getter stores a code here, settings and the Windows culture are not consulted
    /// again for the rest of the process, unless the setter puts null back.
    /// </summary>
    static string? _lang;
    /// <summary>
    /// This is the code that T and Translate compare against on every call. Only the first read
    /// does real work. It loads settings at that point, so whichever call touches Lang first, often
    /// the Loaded handler registered by Install, also decides when the settings are loaded.
    /// </summary>
    public static string Lang
    {
        // Lookups go in a fixed order: the cached value first, then the saved Language setting,
        // then the Windows UI language, and the result is finally narrowed to one of the four
        // supported codes.
        get
        {
            // A cached code is returned without touching settings. A code stored by the setter
            // comes back here exactly as it was assigned.
            if (_lang != null) return _lang;
            // Settings are loaded only on this cache miss, and only their Language property is
            // used.
            var set = Clip.Ai.AiSettings.Load().Language;
            // A null or empty Language falls back to the two-letter name of the current UI
            // culture, which drops the region. A de-AT or de-CH Windows gives "de", fr-CA gives
            // "fr", and pt-BR gives "pt". The invariant culture gives "iv", which the next step
            // turns into "en".
            var code = string.IsNullOrEmpty(set)
                ? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                : set;
            // Narrows every other code to "en" and stores the result in the same expression, so
            // the next read is served from the cache. Worked cases: a setting of "fr" gives "fr";
            // an empty setting on an es-MX machine gives "es"; a setting of "it", or a ja-JP
            // Windows, gives "en". The comparison is exact and case-sensitive, so only lower-case
            // codes match. TwoLetterISOLanguageName already returns lower case.
            return _lang = code is "de" or "fr" or "es" ? code : "en";
        }
        // Assigning replaces the cached code directly, without the de/fr/es narrowing the getter
        // applies. Assigning null makes the next read resolve from settings and Windows again.
        // Elements that are already translated keep their text, because that text is no longer the
        // English key the table is searched by.
        set => _lang = value;
    }

    // English → (German, French, Spanish).
    static readonly Dictionary<string, (string De, string Fr, string Es)> Table = new()
    {
        // ── MAIN WINDOW ─────────────────────────────────────────────────────
        ["All captures"] = ("Alle Aufnahmen", "Toutes les captures", "Todas las capturas"),
        ["Images"] = ("Bilder", "Images", "Imágenes"),
        ["Videos"] = ("Videos", "Vidéos", "Vídeos"),
        ["GIFs"] = ("GIFs", "GIF", "GIF"),
        ["Library"] = ("Bibliothek", "Bibliothèque", "Biblioteca"),
        ["When"] = ("Wann", "Quand", "Cuándo"),
        ["Any time"] = ("Jederzeit", "N'importe quand", "Cualquier fecha"),
        ["Today"] = ("Heute", "Aujourd'hui", "Hoy"),
        ["Last 7 days"] = ("Letzte 7 Tage", "7 derniers jours", "Últimos 7 días"),
        ["Last 30 days"] = ("Letzte 30 Tage", "30 derniers jours", "Últimos 30 días"),
        ["Apps"] = ("Apps", "Applications", "Aplicaciones"),
        ["All apps"] = ("Alle Apps", "Toutes les applications", "Todas las aplicaciones"),
        ["Websites"] = ("Websites", "Sites web", "Sitios web"),
        ["All websites"] = ("Alle Websites", "Tous les sites", "Todos los sitios"),
        ["Tags"] = ("Tags", "Étiquettes", "Etiquetas"),
        ["All tags"] = ("Alle Tags", "Toutes les étiquettes", "Todas las etiquetas"),
        ["Presets"] = ("Vorlagen", "Préréglages", "Ajustes predefinidos"),
        ["Solvivan Text"] = ("Solvivan Text", "Solvivan Texte", "Solvivan Texto"),
        ["Share history"] = ("Teilverlauf", "Historique des partages", "Historial de compartidos"),
        ["Captures folder"] = ("Aufnahmeordner", "Dossier des captures", "Carpeta de capturas"),
        ["Import…"] = ("Importieren…", "Importer…", "Importar…"),
        ["Import Snagit library…"] = ("Snagit-Bibliothek importieren…", "Importer la bibliothèque Snagit…", "Importar biblioteca de Snagit…"),
        ["Rebuild index"] = ("Index neu aufbauen", "Reconstruire l'index", "Reconstruir índice"),
        ["Settings"] = ("Einstellungen", "Paramètres", "Configuración"),
        ["New Capture"] = ("Neue Aufnahme", "Nouvelle capture", "Nueva captura"),
        ["Ask"] = ("Fragen", "Demander", "Preguntar"),
        ["Search text, titles, tags, apps…"] = ("Text, Titel, Tags, Apps suchen…", "Rechercher texte, titres, étiquettes, applis…", "Buscar texto, títulos, etiquetas, apps…"),
        ["Newest first"] = ("Neueste zuerst", "Plus récentes d'abord", "Más recientes primero"),
        ["Oldest first"] = ("Älteste zuerst", "Plus anciennes d'abord", "Más antiguas primero"),
        ["Title A–Z"] = ("Titel A–Z", "Titre A–Z", "Título A–Z"),
        ["By app"] = ("Nach App", "Par application", "Por aplicación"),
        ["Sort"] = ("Sortieren", "Trier", "Ordenar"),
        ["Open"] = ("Öffnen", "Ouvrir", "Abrir"),
        ["Combine"] = ("Kombinieren", "Combiner", "Combinar"),
        ["Template"] = ("Vorlage", "Modèle", "Plantilla"),
        ["Make video"] = ("Video erstellen", "Créer une vidéo", "Crear vídeo"),
        ["Guide"] = ("Anleitung", "Guide", "Guía"),
        ["Export"] = ("Exportieren", "Exporter", "Exportar"),
        ["Describe"] = ("Beschreiben", "Décrire", "Describir"),
        ["Delete"] = ("Löschen", "Supprimer", "Eliminar"),
        ["No captures yet"] = ("Noch keine Aufnahmen", "Aucune capture pour l'instant", "Aún no hay capturas"),
        ["Press Ctrl+Shift+X anywhere, or click New Capture."] = ("Drücke überall Strg+Umschalt+X oder klicke auf „Neue Aufnahme“.", "Appuyez sur Ctrl+Maj+X n'importe où, ou cliquez sur Nouvelle capture.", "Pulsa Ctrl+Mayús+X en cualquier lugar o haz clic en Nueva captura."),
        ["PDF document…"] = ("PDF-Dokument…", "Document PDF…", "Documento PDF…"),
        ["Word document (.docx)…"] = ("Word-Dokument (.docx)…", "Document Word (.docx)…", "Documento de Word (.docx)…"),
        ["PowerPoint slides (.pptx)…"] = ("PowerPoint-Folien (.pptx)…", "Diapositives PowerPoint (.pptx)…", "Diapositivas de PowerPoint (.pptx)…"),
        ["Excel workbook (.xlsx)…"] = ("Excel-Arbeitsmappe (.xlsx)…", "Classeur Excel (.xlsx)…", "Libro de Excel (.xlsx)…"),
        ["Snagit captures (.snagx)…"] = ("Snagit-Aufnahmen (.snagx)…", "Captures Snagit (.snagx)…", "Capturas de Snagit (.snagx)…"),
        ["Convert / batch export…"] = ("Konvertieren / Stapelexport…", "Convertir / export par lot…", "Convertir / exportar por lotes…"),
        ["Capture exact size…"] = ("Exakte Größe aufnehmen…", "Capturer une taille exacte…", "Capturar tamaño exacto…"),
        ["Capture multiple areas"] = ("Mehrere Bereiche aufnehmen", "Capturer plusieurs zones", "Capturar varias áreas"),
        ["Time-lapse capture…"] = ("Zeitraffer-Aufnahme…", "Capture en accéléré…", "Captura a intervalos…"),
        ["Full screen now"] = ("Jetzt ganzer Bildschirm", "Plein écran maintenant", "Pantalla completa ahora"),
        ["Notes, grabbed text, and text from image files"] = ("Notizen, erfasster Text und Text aus Bilddateien", "Notes, texte capturé et texte des images", "Notas, texto capturado y texto de imágenes"),
        ["Images, Solvivan captures, or Snagit captures (.snagx)"] = ("Bilder, Solvivan- oder Snagit-Aufnahmen (.snagx)", "Images, captures Solvivan ou Snagit (.snagx)", "Imágenes, capturas de Solvivan o de Snagit (.snagx)"),
        ["Bring all your Snagit captures over (they stay editable)"] = ("Alle Snagit-Aufnahmen übernehmen (bleiben bearbeitbar)", "Importer toutes vos captures Snagit (toujours modifiables)", "Trae todas tus capturas de Snagit (siguen siendo editables)"),
        ["More: exact size, multiple areas, time-lapse, presets"] = ("Mehr: exakte Größe, mehrere Bereiche, Zeitraffer, Vorlagen", "Plus : taille exacte, plusieurs zones, accéléré, préréglages", "Más: tamaño exacto, varias áreas, intervalos, ajustes"),
        ["Record camera (talking-head video)"] = ("Kamera aufnehmen (Sprecher-Video)", "Enregistrer la caméra (face caméra)", "Grabar cámara (vídeo a cámara)"),
        ["Lay the selected captures out as a how-to sheet, before/after, comparison, feature card or bug report"] = ("Ausgewählte Aufnahmen als Anleitung, Vorher/Nachher, Vergleich, Feature-Karte oder Fehlerbericht anordnen", "Mettre en page les captures en guide, avant/après, comparaison, fiche ou rapport de bug", "Organiza las capturas como guía, antes/después, comparación, ficha o informe de error"),
        ["Talk (and draw) over the selected captures and record it as a video"] = ("Über die ausgewählten Aufnahmen sprechen (und zeichnen) und als Video aufnehmen", "Commentez (et dessinez) les captures et enregistrez une vidéo", "Habla (y dibuja) sobre las capturas y grábalo como vídeo"),
        ["PDF, Word, PowerPoint, or a synced cloud folder"] = ("PDF, Word, PowerPoint oder ein Cloud-Ordner", "PDF, Word, PowerPoint ou un dossier cloud", "PDF, Word, PowerPoint o una carpeta en la nube"),
        ["Describe what you're looking for in plain words; AI turns it into a search"] = ("Beschreibe in eigenen Worten, was du suchst – die KI macht eine Suche daraus", "Décrivez ce que vous cherchez ; l'IA en fait une recherche", "Describe lo que buscas; la IA lo convierte en una búsqueda"),
        ["Ask Solvivan about files"] = ("Solvivan zu Dateien fragen", "Interroger Solvivan sur des fichiers", "Preguntar a Solvivan sobre archivos"),
        ["Timed capture (5 s)   Ctrl+Alt+D"] = ("Zeitverzögert (5 s)   Strg+Alt+D", "Capture différée (5 s)   Ctrl+Alt+D", "Captura con retardo (5 s)   Ctrl+Alt+D"),
        ["Scrolling capture   Ctrl+Alt+S"] = ("Scroll-Aufnahme   Strg+Alt+S", "Capture défilante   Ctrl+Alt+S", "Captura con desplazamiento   Ctrl+Alt+S"),
        ["Record video   Ctrl+Alt+R"] = ("Video aufnehmen   Strg+Alt+R", "Enregistrer une vidéo   Ctrl+Alt+R", "Grabar vídeo   Ctrl+Alt+R"),
        ["Record GIF   Ctrl+Alt+G"] = ("GIF aufnehmen   Strg+Alt+G", "Enregistrer un GIF   Ctrl+Alt+G", "Grabar GIF   Ctrl+Alt+G"),
        ["Grab text   Ctrl+Alt+T"] = ("Text erfassen   Strg+Alt+T", "Saisir le texte   Ctrl+Alt+T", "Capturar texto   Ctrl+Alt+T"),
        ["Step capture → how-to guide   Ctrl+Alt+P"] = ("Schritt-Aufnahme → Anleitung   Strg+Alt+P", "Capture d'étapes → guide   Ctrl+Alt+P", "Captura de pasos → guía   Ctrl+Alt+P"),
        ["Capture image"] = ("Bild aufnehmen", "Capturer une image", "Capturar imagen"),
        ["Timed capture"] = ("Zeitverzögerte Aufnahme", "Capture différée", "Captura con retardo"),
        ["Scrolling capture"] = ("Scroll-Aufnahme", "Capture défilante", "Captura con desplazamiento"),
        ["Record video"] = ("Video aufnehmen", "Enregistrer une vidéo", "Grabar vídeo"),
        ["Record GIF"] = ("GIF aufnehmen", "Enregistrer un GIF", "Grabar GIF"),
        ["Grab text"] = ("Text erfassen", "Saisir le texte", "Capturar texto"),
        ["Step capture"] = ("Schritt-Aufnahme", "Capture d'étapes", "Captura de pasos"),
        ["Record camera"] = ("Kamera aufnehmen", "Enregistrer la caméra", "Grabar cámara"),
        ["Time-lapse capture"] = ("Zeitraffer-Aufnahme", "Capture en accéléré", "Captura a intervalos"),
        ["Capture exact size"] = ("Exakte Größe aufnehmen", "Capturer une taille exacte", "Capturar tamaño exacto"),
        ["Ask Prap (offline AI)…"] = ("Solvivan fragen (KI)…", "Demander à Solvivan (IA)…", "Preguntar a Solvivan (IA)…"),
        ["Prap Text (notes)"] = ("Solvivan Text (Notizen)", "Solvivan Texte (notes)", "Solvivan Texto (notas)"),
        ["Open library"] = ("Bibliothek öffnen", "Ouvrir la bibliothèque", "Abrir biblioteca"),

        // ── QUICK CAPTURE AND TRIM ──────────────────────────────────────────
        ["QUICK CAPTURE (no shortcuts to learn)"] = ("SCHNELLAUFNAHME (keine Tastenkürzel nötig)", "CAPTURE RAPIDE (aucun raccourci à apprendre)", "CAPTURA RÁPIDA (sin atajos que aprender)"),
        ["Hold the left mouse button still anywhere to capture"] = ("Linke Maustaste irgendwo still halten zum Aufnehmen", "Maintenir le bouton gauche immobile pour capturer", "Mantén quieto el botón izquierdo para capturar"),
        ["Hold for"] = ("Halten für", "Maintenir pendant", "Mantener durante"),
        ["Never in these programs"] = ("Nie in diesen Programmen", "Jamais dans ces programmes", "Nunca en estos programas"),
        ["Screen memory — remember the last"] = ("Bildschirmgedächtnis – die letzten", "Mémoire d'écran — garder les dernières", "Memoria de pantalla: recordar los últimos"),
        ["2 seconds"] = ("2 Sekunden", "2 secondes", "2 segundos"),
        ["4 seconds"] = ("4 Sekunden", "4 secondes", "4 segundos"),
        ["15 seconds"] = ("15 Sekunden", "15 secondes", "15 segundos"),
        ["20 seconds"] = ("20 Sekunden", "20 secondes", "20 segundos"),
        ["30 seconds"] = ("30 Sekunden", "30 secondes", "30 segundos"),
        ["TRIM"] = ("ZUSCHNEIDEN", "DÉCOUPER", "RECORTAR"),
        ["Keep part"] = ("Teil behalten", "Garder la partie", "Conservar parte"),
        ["Delete part"] = ("Teil entfernen", "Supprimer la partie", "Eliminar parte"),
        ["Save frame"] = ("Bild speichern", "Enregistrer l'image", "Guardar fotograma"),
        ["✦ Enhance ▾"] = ("✦ Verbessern ▾", "✦ Améliorer ▾", "✦ Mejorar ▾"),
        ["Share ▾"] = ("Teilen ▾", "Partager ▾", "Compartir ▾"),
        ["Transcribe"] = ("Transkribieren", "Transcrire", "Transcribir"),
        ["Transcribe again"] = ("Erneut transkribieren", "Transcrire à nouveau", "Transcribir de nuevo"),
        ["Auto-zoom on clicks"] = ("Auto-Zoom bei Klicks", "Zoom auto sur les clics", "Zoom automático en clics"),
        ["Cut pauses"] = ("Pausen schneiden", "Couper les pauses", "Cortar pausas"),
        ["Chapters"] = ("Kapitel", "Chapitres", "Capítulos"),
        ["Share link…"] = ("Link teilen…", "Partager un lien…", "Compartir enlace…"),

        // ── SCREEN RECORDER ─────────────────────────────────────────────────
        ["Drag to move"] = ("Ziehen zum Verschieben", "Faire glisser pour déplacer", "Arrastrar para mover"),
        ["Area"] = ("Bereich", "Zone", "Área"),
        ["Screen"] = ("Bildschirm", "Écran", "Pantalla"),
        ["Record"] = ("Aufnehmen", "Enregistrer", "Grabar"),
        ["Record screen"] = ("Bildschirm aufnehmen", "Enregistrer l'écran", "Grabar pantalla"),
        ["More"] = ("Mehr", "Plus", "Más"),
        ["Record last area"] = ("Letzten Bereich aufnehmen", "Enregistrer la dernière zone", "Grabar última área"),
        ["Options"] = ("Optionen", "Options", "Opciones"),
        ["Then"] = ("Danach", "Ensuite", "Después"),
        ["Don't share"] = ("Nicht teilen", "Ne pas partager", "No compartir"),
        ["Folder"] = ("Ordner", "Dossier", "Carpeta"),
        ["Timer"] = ("Timer", "Minuteur", "Temporizador"),
        ["No timer"] = ("Kein Timer", "Sans minuteur", "Sin temporizador"),
        ["3 seconds"] = ("3 Sekunden", "3 secondes", "3 segundos"),
        ["5 seconds"] = ("5 Sekunden", "5 secondes", "5 segundos"),
        ["10 seconds"] = ("10 Sekunden", "10 secondes", "10 segundos"),
        ["Picture"] = ("Bild", "Image", "Imagen"),
        ["Show mouse pointer"] = ("Mauszeiger zeigen", "Afficher le pointeur", "Mostrar puntero"),
        ["Add capture info"] = ("Aufnahme-Infos hinzufügen", "Ajouter les infos de capture", "Añadir info de captura"),
        ["Also copy to clipboard"] = ("Auch in die Zwischenablage", "Copier aussi dans le presse-papiers", "Copiar también al portapapeles"),
        ["Effect"] = ("Effekt", "Effet", "Efecto"),
        ["Recording"] = ("Aufnahme", "Enregistrement", "Grabación"),
        ["Off"] = ("Aus", "Désactivé", "Desactivado"),
        ["On"] = ("Ein", "Activé", "Activado"),
        ["Highlight pointer"] = ("Zeiger hervorheben", "Mettre le pointeur en évidence", "Resaltar puntero"),
        ["Start with Screen Draw on"] = ("Mit Bildschirm-Zeichnen starten", "Démarrer avec le dessin à l'écran", "Empezar con dibujo en pantalla"),
        ["Record as GIF (no sound)"] = ("Als GIF aufnehmen (ohne Ton)", "Enregistrer en GIF (sans son)", "Grabar como GIF (sin sonido)"),
        ["Save these settings as a preset…"] = ("Diese Einstellungen als Vorlage speichern…", "Enregistrer ces réglages comme préréglage…", "Guardar estos ajustes como predefinido…"),
        ["Keep on top"] = ("Im Vordergrund halten", "Garder au premier plan", "Mantener encima"),
        ["Show this bar when Solvivan starts"] = ("Diese Leiste beim Start zeigen", "Afficher cette barre au démarrage", "Mostrar esta barra al iniciar"),
        ["Reset options"] = ("Optionen zurücksetzen", "Réinitialiser les options", "Restablecer opciones"),
        ["Model (bigger = more accurate, slower)"] = ("Modell (größer = genauer, langsamer)", "Modèle (plus grand = plus précis, plus lent)", "Modelo (más grande = más preciso, más lento)"),
        ["Spoken language"] = ("Gesprochene Sprache", "Langue parlée", "Idioma hablado"),
        ["Detect automatically"] = ("Automatisch erkennen", "Détecter automatiquement", "Detectar automáticamente"),
        ["Pick an area, then choose picture, video or GIF"] = ("Bereich wählen, dann Bild, Video oder GIF", "Choisissez une zone, puis image, vidéo ou GIF", "Elige un área y luego imagen, vídeo o GIF"),
        ["Drag an area, or click a window or a button"] = ("Bereich ziehen oder Fenster/Schaltfläche anklicken", "Faites glisser une zone ou cliquez sur une fenêtre", "Arrastra un área o haz clic en una ventana"),
        ["Click a window"] = ("Fenster anklicken", "Cliquez sur une fenêtre", "Haz clic en una ventana"),
        ["The whole screen"] = ("Der ganze Bildschirm", "Tout l'écran", "Toda la pantalla"),
        ["A long page: Solvivan scrolls and stitches it"] = ("Lange Seite: Solvivan scrollt und fügt zusammen", "Page longue : Solvivan la fait défiler et l'assemble", "Página larga: Solvivan la desplaza y la une"),
        ["Record a video of an area"] = ("Video eines Bereichs aufnehmen", "Enregistrer une vidéo d'une zone", "Grabar un vídeo de un área"),
        ["Record a video of the whole screen"] = ("Video des ganzen Bildschirms aufnehmen", "Enregistrer une vidéo de tout l'écran", "Grabar un vídeo de toda la pantalla"),
        ["Capture (saved settings)"] = ("Aufnehmen (gespeicherte Einstellungen)", "Capturer (réglages enregistrés)", "Capturar (ajustes guardados)"),

        // ── CAPTURE WINDOW ──────────────────────────────────────────────────
        ["Effects:"] = ("Effekte:", "Effets :", "Efectos:"),
        ["Border + shadow"] = ("Rahmen + Schatten", "Bordure + ombre", "Borde + sombra"),
        ["Windows default"] = ("Windows-Standard", "Par défaut de Windows", "Predeterminado de Windows"),
        ["Reduce background noise"] = ("Hintergrundgeräusche reduzieren", "Réduire le bruit de fond", "Reducir ruido de fondo"),
        ["Blur background"] = ("Hintergrund weichzeichnen", "Flouter l'arrière-plan", "Desenfocar fondo"),
        ["Open this window when Solvivan starts"] = ("Dieses Fenster beim Start öffnen", "Ouvrir cette fenêtre au démarrage", "Abrir esta ventana al iniciar"),
        ["All-in-One"] = ("Alles in einem", "Tout-en-un", "Todo en uno"),
        ["Image"] = ("Bild", "Image", "Imagen"),
        ["Video"] = ("Video", "Vidéo", "Vídeo"),
        ["Capture"] = ("Aufnehmen", "Capturer", "Capturar"),
        ["Open in:"] = ("Öffnen in:", "Ouvrir dans :", "Abrir en:"),
        ["Selection:"] = ("Auswahl:", "Sélection :", "Selección:"),
        ["Share:"] = ("Teilen:", "Partager :", "Compartir:"),
        ["Format:"] = ("Format:", "Format :", "Formato:"),
        ["Size:"] = ("Größe:", "Taille :", "Tamaño:"),
        ["Solvivan Editor"] = ("Solvivan-Editor", "Éditeur Solvivan", "Editor de Solvivan"),
        ["Library only"] = ("Nur Bibliothek", "Bibliothèque seulement", "Solo biblioteca"),
        ["Clipboard"] = ("Zwischenablage", "Presse-papiers", "Portapapeles"),
        ["Save to folder"] = ("In Ordner speichern", "Enregistrer dans un dossier", "Guardar en carpeta"),
        ["Region"] = ("Bereich", "Zone", "Región"),
        ["Window"] = ("Fenster", "Fenêtre", "Ventana"),
        ["Full screen"] = ("Vollbild", "Plein écran", "Pantalla completa"),
        ["Scrolling"] = ("Scrollen", "Défilement", "Desplazamiento"),
        ["Exact size"] = ("Genaue Größe", "Taille exacte", "Tamaño exacto"),
        ["Multiple areas"] = ("Mehrere Bereiche", "Plusieurs zones", "Varias áreas"),
        ["Last area"] = ("Letzter Bereich", "Dernière zone", "Última área"),
        ["Steps"] = ("Schritte", "Étapes", "Pasos"),
        ["Time-lapse"] = ("Zeitraffer", "Accéléré", "Time-lapse"),
        ["Camera only"] = ("Nur Kamera", "Caméra seule", "Solo cámara"),
        ["None"] = ("Keine", "Aucun", "Ninguno"),
        ["Email"] = ("E-Mail", "E-mail", "Correo"),
        ["Cloud folder"] = ("Cloud-Ordner", "Dossier cloud", "Carpeta en la nube"),
        ["Copy as file"] = ("Als Datei kopieren", "Copier comme fichier", "Copiar como archivo"),
        ["MP4 video"] = ("MP4-Video", "Vidéo MP4", "Vídeo MP4"),
        ["Animated GIF"] = ("Animiertes GIF", "GIF animé", "GIF animado"),
        ["Copy to clipboard"] = ("In die Zwischenablage", "Copier dans le presse-papiers", "Copiar al portapapeles"),
        ["Capture cursor"] = ("Mauszeiger aufnehmen", "Capturer le curseur", "Capturar cursor"),
        ["Capture info"] = ("Aufnahme-Infos", "Infos de capture", "Info de captura"),
        ["Time delay"] = ("Verzögerung", "Délai", "Retardo"),
        ["Screen Draw"] = ("Bildschirm-Zeichnen", "Dessin à l'écran", "Dibujar en pantalla"),
        ["Region — then image, video or GIF"] = ("Bereich – dann Bild, Video oder GIF", "Zone – puis image, vidéo ou GIF", "Región: luego imagen, vídeo o GIF"),
        ["Open Solvivan Library"] = ("Solvivan-Bibliothek öffnen", "Ouvrir la bibliothèque Solvivan", "Abrir la biblioteca de Solvivan"),
        ["No shortcut"] = ("Kein Tastenkürzel", "Aucun raccourci", "Sin atajo"),
        ["Manage presets…"] = ("Vorlagen verwalten…", "Gérer les préréglages…", "Gestionar ajustes…"),
        ["No presets yet — + saves these settings"] = ("Noch keine Vorlagen – + speichert diese Einstellungen", "Aucun préréglage – + enregistre ces réglages", "Aún no hay ajustes: + guarda esta configuración"),
        ["Open Capture window"] = ("Aufnahmefenster öffnen", "Ouvrir la fenêtre de capture", "Abrir ventana de captura"),
        ["GIF"] = ("GIF", "GIF", "GIF"),
        ["Show recent"] = ("Zuletzt verwendet", "Récents", "Recientes"),
        ["QUICK STYLES"] = ("SCHNELLSTILE", "STYLES RAPIDES", "ESTILOS RÁPIDOS"),
        ["Fit"] = ("Einpassen", "Ajuster", "Ajustar"),

        // ── AREA SELECTOR HUD ───────────────────────────────────────────────
        ["Take a screenshot of this area (I)"] = ("Bildschirmfoto dieses Bereichs (I)", "Capture d'écran de cette zone (I)", "Captura de esta área (I)"),
        ["Record this area as a video (V)"] = ("Diesen Bereich als Video aufnehmen (V)", "Enregistrer cette zone en vidéo (V)", "Grabar esta área como vídeo (V)"),
        ["Record this area as an animated GIF (G)"] = ("Diesen Bereich als GIF aufnehmen (G)", "Enregistrer cette zone en GIF animé (G)", "Grabar esta área como GIF animado (G)"),
        ["Settings…"] = ("Einstellungen…", "Paramètres…", "Configuración…"),

        // ── TRAY MENU ───────────────────────────────────────────────────────
        ["Install Solvivan on this PC (Start menu, updates)"] = ("Solvivan auf diesem PC installieren (Startmenü, Updates)", "Installer Solvivan sur ce PC (menu Démarrer, mises à jour)", "Instalar Solvivan en este PC (menú Inicio, actualizaciones)"),
        ["Install updates automatically — they download quietly and go in when Solvivan isn't in use"] = ("Updates automatisch installieren — sie werden still geladen und eingespielt, wenn Solvivan nicht benutzt wird", "Installer les mises à jour automatiquement — téléchargées en silence, appliquées quand Solvivan n'est pas utilisé", "Instalar actualizaciones automáticamente — se descargan en silencio y se aplican cuando Solvivan no está en uso"),
        ["When this is off, Solvivan tells you when a new version is ready and reminds you a week later. You can also update from the tray menu any time."] = ("Wenn das aus ist, meldet Solvivan eine neue Version und erinnert eine Woche später. Über das Tray-Menü können Sie jederzeit aktualisieren.", "Si c'est désactivé, Solvivan vous prévient d'une nouvelle version et vous le rappelle une semaine plus tard. Vous pouvez aussi mettre à jour depuis la zone de notification.", "Si está desactivado, Solvivan avisa de una nueva versión y lo recuerda una semana después. También puede actualizar desde el menú de la bandeja."),
        ["Check for updates"] = ("Nach Updates suchen", "Rechercher des mises à jour", "Buscar actualizaciones"),
        ["Exit Solvivan"] = ("Solvivan beenden", "Quitter Solvivan", "Salir de Solvivan"),

        // ── MARKUP WINDOW ───────────────────────────────────────────────────
        ["Share"] = ("Teilen", "Partager", "Compartir"),
        ["Save"] = ("Speichern", "Enregistrer", "Guardar"),
        ["Undo  (Ctrl+Z)"] = ("Rückgängig  (Strg+Z)", "Annuler  (Ctrl+Z)", "Deshacer  (Ctrl+Z)"),
        ["Redo  (Ctrl+Y)"] = ("Wiederholen  (Strg+Y)", "Rétablir  (Ctrl+Y)", "Rehacer  (Ctrl+Y)"),
        ["Image: rotate, resize, cut out, remove background, make everything movable, capture info"] = ("Bild: drehen, Größe ändern, ausschneiden, Hintergrund entfernen, alles verschiebbar machen, Aufnahme-Infos", "Image : pivoter, redimensionner, découper, supprimer l'arrière-plan, tout rendre déplaçable, infos de capture", "Imagen: girar, redimensionar, recortar, quitar fondo, hacer todo movible, información de captura"),

        ["Select · move · resize   V"] = ("Auswählen · verschieben · Größe   V", "Sélectionner · déplacer · redimensionner   V", "Seleccionar · mover · redimensionar   V"),
        ["Arrow   A"] = ("Pfeil   A", "Flèche   A", "Flecha   A"),
        ["Line   L"] = ("Linie   L", "Ligne   L", "Línea   L"),
        ["Box   R  (Shift = square)"] = ("Rechteck   R  (Umschalt = Quadrat)", "Rectangle   R  (Maj = carré)", "Rectángulo   R  (Mayús = cuadrado)"),
        ["Ellipse   E  (Shift = circle)"] = ("Ellipse   E  (Umschalt = Kreis)", "Ellipse   E  (Maj = cercle)", "Elipse   E  (Mayús = círculo)"),
        ["Highlight   H"] = ("Markieren   H", "Surligner   H", "Resaltar   H"),
        ["Pen   P"] = ("Stift   P", "Stylo   P", "Lápiz   P"),
        ["Text   T"] = ("Text   T", "Texte   T", "Texto   T"),
        ["Callout   K — press on what it points at, drag to where the bubble goes"] = ("Sprechblase   K – auf das Ziel drücken, zur Blase ziehen", "Bulle   K – appuyez sur la cible, glissez vers la bulle", "Globo   K – pulsa sobre el objetivo y arrastra hasta el globo"),
        ["Shapes   U — triangle, star, diamond, hexagon, rounded box, speech bubble"] = ("Formen   U – Dreieck, Stern, Raute, Sechseck, abgerundetes Rechteck, Sprechblase", "Formes   U – triangle, étoile, losange, hexagone, rectangle arrondi, bulle", "Formas   U – triángulo, estrella, rombo, hexágono, rectángulo redondeado, bocadillo"),
        ["Numbered step   N"] = ("Nummerierter Schritt   N", "Étape numérotée   N", "Paso numerado   N"),
        ["Stamp"] = ("Stempel", "Tampon", "Sello"),
        ["Magnify   M"] = ("Lupe   M", "Loupe   M", "Lupa   M"),
        ["Spotlight"] = ("Spotlight", "Projecteur", "Foco"),
        ["Redact   B"] = ("Schwärzen   B", "Masquer   B", "Ocultar   B"),
        ["Erase (content-aware fill)"] = ("Radieren (inhaltsbasiert füllen)", "Effacer (remplissage intelligent)", "Borrar (relleno inteligente)"),
        ["Simplify"] = ("Vereinfachen", "Simplifier", "Simplificar"),
        ["Crop   C"] = ("Zuschneiden   C", "Rogner   C", "Recortar   C"),
        ["Cut out   O — drag across a strip to remove it and join the rest (wide = rows, tall = columns)"] = ("Ausschneiden   O – einen Streifen markieren, entfernen und den Rest zusammenfügen", "Découpe   O – glissez sur une bande pour la retirer et joindre le reste", "Cortar franja   O – arrastra sobre una franja para quitarla y unir el resto"),
        ["Smart Move   S — click a button, text or icon (or drag around it) to make it movable; the gap is filled in"] = ("Smart Move   S – Schaltfläche, Text oder Symbol anklicken (oder umrahmen), um es zu verschieben; die Lücke wird gefüllt", "Smart Move   S – cliquez sur un bouton, un texte ou une icône pour le déplacer ; le vide est comblé", "Smart Move   S – haz clic en un botón, texto o icono para moverlo; el hueco se rellena"),
        ["Text Replace   X — click any text in the screenshot to retype it (same colour and size)"] = ("Text ersetzen   X – beliebigen Text anklicken und neu schreiben (gleiche Farbe und Größe)", "Remplacer le texte   X – cliquez sur un texte pour le réécrire (même couleur et taille)", "Reemplazar texto   X – haz clic en un texto para reescribirlo (mismo color y tamaño)"),

        ["Stroke"] = ("Strich", "Trait", "Trazo"),
        ["Size"] = ("Größe", "Taille", "Tamaño"),
        ["Opacity"] = ("Deckkraft", "Opacité", "Opacidad"),
        ["Bold"] = ("Fett", "Gras", "Negrita"),
        ["Shadow"] = ("Schatten", "Ombre", "Sombra"),
        ["Fill"] = ("Füllen", "Remplir", "Relleno"),
        ["Duplicate  (Ctrl+D)"] = ("Duplizieren  (Strg+D)", "Dupliquer  (Ctrl+D)", "Duplicar  (Ctrl+D)"),
        ["Bring to front"] = ("Nach vorne", "Premier plan", "Traer al frente"),
        ["Send to back"] = ("Nach hinten", "Arrière-plan", "Enviar al fondo"),
        ["Redaction style"] = ("Schwärzungsstil", "Style de masquage", "Estilo de ocultación"),
        ["Pixelate"] = ("Verpixeln", "Pixeliser", "Pixelar"),
        ["Blackout"] = ("Schwärzen", "Noircir", "Tapar en negro"),
        ["Blur"] = ("Weichzeichnen", "Flouter", "Desenfocar"),
        ["Arrow style"] = ("Pfeilstil", "Style de flèche", "Estilo de flecha"),
        ["Shape"] = ("Form", "Forme", "Forma"),
        ["Rounded box"] = ("Abgerundetes Rechteck", "Rectangle arrondi", "Rectángulo redondeado"),
        ["Triangle"] = ("Dreieck", "Triangle", "Triángulo"),
        ["Diamond"] = ("Raute", "Losange", "Rombo"),
        ["Hexagon"] = ("Sechseck", "Hexagone", "Hexágono"),
        ["Star"] = ("Stern", "Étoile", "Estrella"),
        ["Speech bubble"] = ("Sprechblase", "Bulle", "Bocadillo"),
        ["Around the spotlight"] = ("Rund um den Spot", "Autour du projecteur", "Alrededor del foco"),
        ["Dim around"] = ("Abdunkeln", "Assombrir", "Oscurecer"),
        ["Blur around"] = ("Weichzeichnen", "Flouter autour", "Desenfocar"),
        ["How the two parts are joined"] = ("Wie die Teile verbunden werden", "Jonction des deux parties", "Cómo se unen las partes"),
        ["Torn edge"] = ("Gerissene Kante", "Bord déchiré", "Borde rasgado"),
        ["Wave"] = ("Welle", "Vague", "Onda"),
        ["Straight"] = ("Gerade", "Droit", "Recto"),
        ["How steps are numbered (applies to all steps)"] = ("Nummerierung der Schritte (für alle)", "Numérotation des étapes (toutes)", "Numeración de los pasos (todos)"),
        ["Favorites — ☆ saves the current tool + style"] = ("Favoriten – ☆ speichert Werkzeug + Stil", "Favoris – ☆ enregistre l'outil + le style", "Favoritos – ☆ guarda la herramienta + el estilo"),
        ["Save the current tool and style as a favorite"] = ("Aktuelles Werkzeug und Stil als Favorit speichern", "Enregistrer l'outil et le style comme favori", "Guardar herramienta y estilo como favorito"),
        ["Remove favorite"] = ("Favorit entfernen", "Retirer le favori", "Quitar favorito"),
        ["ASSIST"] = ("ASSISTENT", "ASSISTANT", "ASISTENTE"),
        ["Smart Redact"] = ("Smart Redact", "Masquage intelligent", "Ocultación inteligente"),
        ["Simplify text"] = ("Text vereinfachen", "Simplifier le texte", "Simplificar texto"),
        ["AI Redact"] = ("KI-Schwärzung", "Masquage IA", "Ocultación con IA"),
        ["Write bug report"] = ("Fehlerbericht schreiben", "Rédiger un rapport de bug", "Escribir informe de error"),
        ["EFFECTS"] = ("EFFEKTE", "EFFETS", "EFECTOS"),
        ["Border"] = ("Rahmen", "Bordure", "Borde"),
        ["Rounded"] = ("Abgerundet", "Arrondi", "Redondeado"),
        ["Grayscale"] = ("Graustufen", "Niveaux de gris", "Escala de grises"),
        ["Wave edge"] = ("Wellenkante", "Bord ondulé", "Borde ondulado"),
        ["Fade edge"] = ("Ausblenden", "Bord estompé", "Borde difuminado"),
        ["Perspective"] = ("Perspektive", "Perspective", "Perspectiva"),
        ["Page curl"] = ("Eselsohr", "Coin corné", "Esquina doblada"),
        ["Caption"] = ("Beschriftung", "Légende", "Leyenda"),
        ["Watermark"] = ("Wasserzeichen", "Filigrane", "Marca de agua"),
        ["TITLE"] = ("TITEL", "TITRE", "TÍTULO"),
        ["CAPTION"] = ("BESCHRIFTUNG", "LÉGENDE", "LEYENDA"),
        ["TAGS"] = ("TAGS", "ÉTIQUETTES", "ETIQUETAS"),
        ["ENTITIES"] = ("ENTITÄTEN", "ENTITÉS", "ENTIDADES"),
        ["SOURCE"] = ("QUELLE", "SOURCE", "ORIGEN"),
        ["REDACTIONS"] = ("SCHWÄRZUNGEN", "MASQUAGES", "OCULTACIONES"),
        ["TEXT IN IMAGE"] = ("TEXT IM BILD", "TEXTE DE L'IMAGE", "TEXTO EN LA IMAGEN"),

        // ── SHARE MENU ──────────────────────────────────────────────────────
        ["Copy image\tCtrl+Shift+C"] = ("Bild kopieren\tStrg+Umschalt+C", "Copier l'image\tCtrl+Maj+C", "Copiar imagen\tCtrl+Mayús+C"),
        ["Copy as file (paste into chat / mail / Explorer)"] = ("Als Datei kopieren (in Chat / Mail / Explorer einfügen)", "Copier comme fichier (chat / mail / Explorateur)", "Copiar como archivo (chat / correo / Explorador)"),
        ["Copy text"] = ("Text kopieren", "Copier le texte", "Copiar texto"),
        ["Open text in Solvivan Text (edit, save, translate…)"] = ("Text in Solvivan Text öffnen (bearbeiten, speichern, übersetzen…)", "Ouvrir le texte dans Solvivan Texte (modifier, enregistrer, traduire…)", "Abrir el texto en Solvivan Texto (editar, guardar, traducir…)"),
        ["Export as PNG / JPG / PDF / GIF / TIFF…"] = ("Exportieren als PNG / JPG / PDF / GIF / TIFF…", "Exporter en PNG / JPG / PDF / GIF / TIFF…", "Exportar como PNG / JPG / PDF / GIF / TIFF…"),
        ["Print…"] = ("Drucken…", "Imprimer…", "Imprimir…"),
        ["Open with another app…"] = ("Mit anderer App öffnen…", "Ouvrir avec une autre application…", "Abrir con otra aplicación…"),
        ["Email (Outlook / Mail draft with the picture)"] = ("E-Mail (Entwurf mit Bild in Outlook / Mail)", "E-mail (brouillon Outlook / Courrier avec l'image)", "Correo (borrador de Outlook / Correo con la imagen)"),
        ["Send to OneNote (copied — paste with Ctrl+V)"] = ("An OneNote (kopiert – mit Strg+V einfügen)", "Vers OneNote (copié – collez avec Ctrl+V)", "A OneNote (copiado – pega con Ctrl+V)"),
        ["Pin to screen (float on top)"] = ("Auf dem Bildschirm anheften", "Épingler à l'écran", "Fijar en pantalla"),
        ["Share via Windows (Mail, Teams, Outlook, Nearby…)"] = ("Über Windows teilen (Mail, Teams, Outlook, Nearby…)", "Partager via Windows (Courrier, Teams, Outlook, Partage de proximité…)", "Compartir con Windows (Correo, Teams, Outlook, Uso compartido…)"),
        ["Create share link (Solvivan server)"] = ("Freigabelink erstellen (Solvivan-Server)", "Créer un lien de partage (serveur Solvivan)", "Crear enlace para compartir (servidor Solvivan)"),
        ["Send to Slack"] = ("An Slack senden", "Envoyer vers Slack", "Enviar a Slack"),
        ["Rotate right 90°"] = ("90° nach rechts drehen", "Pivoter de 90° à droite", "Girar 90° a la derecha"),
        ["Rotate left 90°"] = ("90° nach links drehen", "Pivoter de 90° à gauche", "Girar 90° a la izquierda"),
        ["Rotate 180°"] = ("180° drehen", "Pivoter de 180°", "Girar 180°"),
        ["Flip horizontally"] = ("Horizontal spiegeln", "Retourner horizontalement", "Voltear horizontalmente"),
        ["Flip vertically"] = ("Vertikal spiegeln", "Retourner verticalement", "Voltear verticalmente"),
        ["Resize image…"] = ("Bildgröße ändern…", "Redimensionner l'image…", "Cambiar tamaño de imagen…"),
        ["Cut out a strip…"] = ("Streifen ausschneiden…", "Découper une bande…", "Cortar una franja…"),
        ["Remove background (transparent)"] = ("Hintergrund entfernen (transparent)", "Supprimer l'arrière-plan (transparent)", "Quitar el fondo (transparente)"),
        ["Make everything movable (Smart Move)"] = ("Alles verschiebbar machen (Smart Move)", "Tout rendre déplaçable (Smart Move)", "Hacer todo movible (Smart Move)"),
        ["Add capture info (date, app, web address)"] = ("Aufnahme-Infos hinzufügen (Datum, App, Webadresse)", "Ajouter les infos de capture (date, appli, adresse web)", "Añadir información de captura (fecha, app, dirección web)"),
        ["Title, caption, tags for search"] = ("Titel, Beschriftung, Tags für die Suche", "Titre, légende, étiquettes pour la recherche", "Título, leyenda y etiquetas para buscar"),
        ["System audio"] = ("Systemton", "Son du système", "Audio del sistema"),
        ["Microphone"] = ("Mikrofon", "Micro", "Micrófono"),
        ["Cursor"] = ("Mauszeiger", "Curseur", "Cursor"),
        ["Camera"] = ("Kamera", "Caméra", "Cámara"),
        ["Highlight cursor"] = ("Mauszeiger hervorheben", "Mettre le curseur en évidence", "Resaltar cursor"),
        ["Show clicks"] = ("Klicks anzeigen", "Afficher les clics", "Mostrar clics"),
        ["Reduce noise"] = ("Rauschen reduzieren", "Réduire le bruit", "Reducir ruido"),
        ["Cancel"] = ("Abbrechen", "Annuler", "Cancelar"),
        ["Clear"] = ("Leeren", "Effacer", "Borrar"),
        ["Undo"] = ("Rückgängig", "Annuler", "Deshacer"),
        ["Fade after 3 s"] = ("Nach 3 s ausblenden", "Estomper après 3 s", "Desvanecer tras 3 s"),
        ["A soft yellow halo follows the mouse in the video"] = ("Ein gelber Lichthof folgt der Maus im Video", "Un halo jaune suit la souris dans la vidéo", "Un halo amarillo sigue al ratón en el vídeo"),
        ["Every click shows a ripple in the video"] = ("Jeder Klick zeigt eine Welle im Video", "Chaque clic affiche une onde dans la vidéo", "Cada clic muestra una onda en el vídeo"),
        ["Removes steady background noise (fans, hum, hiss) from your microphone"] = ("Entfernt gleichmäßiges Hintergrundrauschen (Lüfter, Brummen, Rauschen) vom Mikrofon", "Supprime le bruit de fond constant (ventilateur, ronflement, souffle) du micro", "Elimina el ruido de fondo constante (ventiladores, zumbido, siseo) del micrófono"),
        ["Show your webcam in a bubble — drag it anywhere, scroll to resize, right-click for shape"] = ("Webcam in einer Blase zeigen – ziehen, scrollen zum Vergrößern, Rechtsklick für die Form", "Afficher la webcam dans une bulle – glissez, molette pour la taille, clic droit pour la forme", "Muestra tu cámara en una burbuja: arrástrala, desplaza para el tamaño, clic derecho para la forma"),
        ["Draw arrows, boxes and steps on screen — they appear in the recording"] = ("Pfeile, Rahmen und Schritte auf den Bildschirm zeichnen – sie erscheinen in der Aufnahme", "Dessinez flèches, cadres et étapes à l'écran – ils apparaissent dans l'enregistrement", "Dibuja flechas, recuadros y pasos en pantalla: aparecen en la grabación"),
        ["Switch between your screen and a full-size camera view (and back)"] = ("Zwischen Bildschirm und Vollbild-Kamera wechseln (und zurück)", "Basculer entre l'écran et la caméra en plein cadre (et retour)", "Cambiar entre la pantalla y la cámara a pantalla completa (y volver)"),
        ["Blur background on/off"] = ("Hintergrund weichzeichnen an/aus", "Flouter l'arrière-plan oui/non", "Desenfocar fondo sí/no"),
        ["Circle"] = ("Kreis", "Cercle", "Círculo"),
        ["Rounded rectangle"] = ("Abgerundetes Rechteck", "Rectangle arrondi", "Rectángulo redondeado"),
        ["Small"] = ("Klein", "Petit", "Pequeño"),
        ["Medium"] = ("Mittel", "Moyen", "Mediano"),
        ["Large"] = ("Groß", "Grand", "Grande"),
        ["Mark start"] = ("Anfang markieren", "Marquer le début", "Marcar inicio"),
        ["Mark end"] = ("Ende markieren", "Marquer la fin", "Marcar final"),
        ["Clear marks"] = ("Markierungen löschen", "Effacer les marques", "Borrar marcas"),
        ["Make GIF…"] = ("GIF erstellen…", "Créer un GIF…", "Crear GIF…"),
        ["Make GIF"] = ("GIF erstellen", "Créer le GIF", "Crear GIF"),
        ["Copy file"] = ("Datei kopieren", "Copier le fichier", "Copiar archivo"),
        ["Show in folder"] = ("Im Ordner anzeigen", "Afficher dans le dossier", "Mostrar en carpeta"),
        ["Share link"] = ("Link teilen", "Partager un lien", "Compartir enlace"),
        ["Loop forever"] = ("Endlos wiederholen", "Boucle infinie", "Repetir siempre"),
        ["Smoothness"] = ("Flüssigkeit", "Fluidité", "Fluidez"),
        ["Uploading…"] = ("Wird hochgeladen…", "Envoi…", "Subiendo…"),
        ["Rendering…"] = ("Wird gerendert…", "Rendu…", "Procesando…"),
        ["Transcribing on this PC…"] = ("Transkription auf diesem PC…", "Transcription sur ce PC…", "Transcribiendo en este PC…"),
        ["That would delete the whole video."] = ("Das würde das ganze Video löschen.", "Cela supprimerait toute la vidéo.", "Eso borraría todo el vídeo."),
        ["Finish & build guide"] = ("Fertig & Anleitung erstellen", "Terminer et créer le guide", "Terminar y crear guía"),

        // ── DESCRIBE WINDOW ─────────────────────────────────────────────────
        ["Copy all"] = ("Alles kopieren", "Tout copier", "Copiar todo"),
        ["Save…"] = ("Speichern…", "Enregistrer…", "Guardar…"),
        ["Copy everything to the clipboard"] = ("Alles in die Zwischenablage kopieren", "Tout copier dans le presse-papiers", "Copiar todo al portapapeles"),
        ["Save as a text file (Ctrl+S)"] = ("Als Textdatei speichern (Strg+S)", "Enregistrer en fichier texte (Ctrl+S)", "Guardar como archivo de texto (Ctrl+S)"),

        // ── SOLVIVAN TEXT (the notepad) ─────────────────────────────────────────
        ["New"] = ("Neu", "Nouveau", "Nuevo"),
        ["New window"] = ("Neues Fenster", "Nouvelle fenêtre", "Nueva ventana"),
        ["Open…"] = ("Öffnen…", "Ouvrir…", "Abrir…"),
        ["Grab text from an image or PDF page…"] = ("Text aus einem Bild erfassen…", "Extraire le texte d'une image…", "Extraer texto de una imagen…"),
        ["Save as…"] = ("Speichern unter…", "Enregistrer sous…", "Guardar como…"),
        ["Close"] = ("Schließen", "Fermer", "Cerrar"),
        ["Redo"] = ("Wiederholen", "Rétablir", "Rehacer"),
        ["Cut"] = ("Ausschneiden", "Couper", "Cortar"),
        ["Copy"] = ("Kopieren", "Copier", "Copiar"),
        ["Paste"] = ("Einfügen", "Coller", "Pegar"),
        ["Find…"] = ("Suchen…", "Rechercher…", "Buscar…"),
        ["Find next"] = ("Weitersuchen", "Suivant", "Buscar siguiente"),
        ["Find previous"] = ("Vorheriges suchen", "Précédent", "Buscar anterior"),
        ["Replace…"] = ("Ersetzen…", "Remplacer…", "Reemplazar…"),
        ["Go to line…"] = ("Gehe zu Zeile…", "Atteindre la ligne…", "Ir a la línea…"),
        ["Select all"] = ("Alles auswählen", "Tout sélectionner", "Seleccionar todo"),
        ["Time/Date"] = ("Uhrzeit/Datum", "Heure/Date", "Hora/Fecha"),
        ["Word wrap"] = ("Zeilenumbruch", "Retour à la ligne", "Ajuste de línea"),
        ["Font…"] = ("Schriftart…", "Police…", "Fuente…"),
        ["Zoom in"] = ("Vergrößern", "Zoom avant", "Acercar"),
        ["Zoom out"] = ("Verkleinern", "Zoom arrière", "Alejar"),
        ["Restore default zoom"] = ("Standardzoom", "Zoom par défaut", "Zoom predeterminado"),
        ["Status bar"] = ("Statusleiste", "Barre d'état", "Barra de estado"),
        ["Spell check"] = ("Rechtschreibprüfung", "Correcteur orthographique", "Corrector ortográfico"),
        ["Always on top"] = ("Immer im Vordergrund", "Toujours au premier plan", "Siempre visible"),
        ["Join broken lines"] = ("Umbrochene Zeilen verbinden", "Joindre les lignes coupées", "Unir líneas cortadas"),
        ["Remove extra spaces"] = ("Überflüssige Leerzeichen entfernen", "Supprimer les espaces en trop", "Quitar espacios sobrantes"),
        ["Remove empty lines"] = ("Leere Zeilen entfernen", "Supprimer les lignes vides", "Quitar líneas vacías"),
        ["Remove duplicate lines"] = ("Doppelte Zeilen entfernen", "Supprimer les doublons", "Quitar líneas duplicadas"),
        ["Sort lines A → Z"] = ("Zeilen sortieren A → Z", "Trier les lignes A → Z", "Ordenar líneas A → Z"),
        ["UPPERCASE"] = ("GROSSBUCHSTABEN", "MAJUSCULES", "MAYÚSCULAS"),
        ["Title Case"] = ("Wörter Groß", "Majuscule À Chaque Mot", "Tipo Título"),
        ["Sentence case"] = ("Satzanfang groß", "Majuscule en début de phrase", "Tipo oración"),
        ["Summarize"] = ("Zusammenfassen", "Résumer", "Resumir"),
        ["Fix spelling & grammar"] = ("Rechtschreibung & Grammatik korrigieren", "Corriger orthographe et grammaire", "Corregir ortografía y gramática"),
        ["Make it shorter"] = ("Kürzer fassen", "Raccourcir", "Acortar"),
        ["Turn into bullet points"] = ("In Stichpunkte umwandeln", "Transformer en liste à puces", "Convertir en viñetas"),
        ["Translate…"] = ("Übersetzen…", "Traduire…", "Traducir…"),
        ["Extract table as CSV"] = ("Tabelle als CSV extrahieren", "Extraire le tableau en CSV", "Extraer tabla como CSV"),
        ["Set up AI in Settings to use these…"] = ("Richte die KI in den Einstellungen ein, um diese zu nutzen…", "Configurez l'IA dans les paramètres pour les utiliser…", "Configura la IA en Configuración para usarlas…"),
        ["Match case"] = ("Groß-/Kleinschreibung", "Respecter la casse", "Coincidir mayúsculas"),
        ["Reading text…"] = ("Text wird gelesen…", "Lecture du texte…", "Leyendo texto…"),
        ["No text found in that file."] = ("In dieser Datei wurde kein Text gefunden.", "Aucun texte trouvé dans ce fichier.", "No se encontró texto en ese archivo."),
        ["There's no text to work on."] = ("Es gibt keinen Text zum Bearbeiten.", "Il n'y a pas de texte à traiter.", "No hay texto con el que trabajar."),
        ["Done — Ctrl+Z to undo."] = ("Fertig – Strg+Z macht es rückgängig.", "Terminé – Ctrl+Z pour annuler.", "Listo: Ctrl+Z para deshacer."),
        ["New text"] = ("Neuer Text", "Nouveau texte", "Texto nuevo"),
        ["Font"] = ("Schriftart", "Police", "Fuente"),
        ["Style"] = ("Stil", "Style", "Estilo"),
        ["OK"] = ("OK", "OK", "Aceptar"),

        // ── SETTINGS ────────────────────────────────────────────────────────
        ["WHICH AI DO ✦ FEATURES USE?"] = ("WELCHE KI NUTZEN DIE ✦-FUNKTIONEN?", "QUELLE IA POUR LES FONCTIONS ✦ ?", "¿QUÉ IA USAN LAS FUNCIONES ✦?"),
        ["Auto-describe new captures with AI (title, caption, tags)"] = ("Neue Aufnahmen automatisch mit KI beschreiben (Titel, Beschriftung, Tags)", "Décrire automatiquement les captures avec l'IA (titre, légende, étiquettes)", "Describir automáticamente con IA (título, leyenda, etiquetas)"),
        ["Provider"] = ("Anbieter", "Fournisseur", "Proveedor"),
        ["Base URL"] = ("Basis-URL", "URL de base", "URL base"),
        ["API key"] = ("API-Schlüssel", "Clé API", "Clave API"),
        ["Model"] = ("Modell", "Modèle", "Modelo"),
        ["Model can see images (vision)"] = ("Modell kann Bilder sehen (Vision)", "Le modèle voit les images (vision)", "El modelo puede ver imágenes (visión)"),
        ["Test connection"] = ("Verbindung testen", "Tester la connexion", "Probar conexión"),
        ["Testing…"] = ("Wird getestet…", "Test…", "Probando…"),
        ["SPEECH-TO-TEXT (Whisper, runs on this PC — fast on any machine)"] = ("SPRACHE ZU TEXT (Whisper, läuft auf diesem PC)", "PAROLE EN TEXTE (Whisper, sur ce PC)", "VOZ A TEXTO (Whisper, en este PC)"),
        ["Download speech model (148 MB)"] = ("Sprachmodell herunterladen (148 MB)", "Télécharger le modèle vocal (148 Mo)", "Descargar modelo de voz (148 MB)"),
        ["Transcribe new video recordings (makes speech searchable)"] = ("Neue Videoaufnahmen transkribieren (Gesprochenes wird durchsuchbar)", "Transcrire les nouvelles vidéos (la parole devient cherchable)", "Transcribir grabaciones nuevas (la voz se puede buscar)"),
        ["CLAUDE (OPTIONAL)"] = ("CLAUDE (OPTIONAL)", "CLAUDE (FACULTATIF)", "CLAUDE (OPCIONAL)"),
        ["Anthropic API key"] = ("Anthropic-API-Schlüssel", "Clé API Anthropic", "Clave API de Anthropic"),
        ["CLIP SERVER (share links, AI proxy) — see server/README.md"] = ("CLIP-SERVER (Freigabelinks, KI-Proxy)", "SERVEUR CLIP (liens de partage, proxy IA)", "SERVIDOR CLIP (enlaces, proxy de IA)"),
        ["Server URL, e.g. https://clip.example.com"] = ("Server-URL, z. B. https://clip.example.com", "URL du serveur, p. ex. https://clip.example.com", "URL del servidor, p. ej. https://clip.example.com"),
        ["Your token"] = ("Dein Token", "Votre jeton", "Tu token"),
        ["Route Claude through the Solvivan server (key stays on the server)"] = ("Claude über den Solvivan-Server leiten (Schlüssel bleibt auf dem Server)", "Passer Claude par le serveur Solvivan (la clé reste sur le serveur)", "Usar Claude a través del servidor Solvivan (la clave queda en el servidor)"),
        ["SLACK"] = ("SLACK", "SLACK", "SLACK"),
        ["Incoming webhook URL (Slack → Apps → Incoming Webhooks)"] = ("Incoming-Webhook-URL (Slack → Apps → Incoming Webhooks)", "URL de webhook entrant (Slack → Apps → Incoming Webhooks)", "URL de webhook entrante (Slack → Apps → Incoming Webhooks)"),
        ["CAPTURE"] = ("AUFNAHME", "CAPTURE", "CAPTURA"),
        ["After Grab text, also show the text in Solvivan Text (to edit, save or translate)"] = ("Nach „Text erfassen“ den Text auch in Solvivan Text zeigen", "Après la saisie, afficher aussi le texte dans Solvivan Texte", "Tras capturar texto, mostrarlo también en Solvivan Texto"),
        ["LIBRARY FOLDER"] = ("BIBLIOTHEKSORDNER", "DOSSIER DE LA BIBLIOTHÈQUE", "CARPETA DE LA BIBLIOTECA"),
        ["Choose folder…"] = ("Ordner wählen…", "Choisir un dossier…", "Elegir carpeta…"),
        ["Timed capture delay (seconds)"] = ("Verzögerung (Sekunden)", "Délai de capture (secondes)", "Retardo de captura (segundos)"),
        ["Include the mouse pointer in screenshots (as an object you can move or delete)"] = ("Mauszeiger in Screenshots aufnehmen (als verschiebbares Objekt)", "Inclure le pointeur dans les captures (objet déplaçable)", "Incluir el puntero en las capturas (como objeto movible)"),
        ["ANNOTATION THEME (colours and font for arrows, boxes and text)"] = ("ANMERKUNGS-THEMA (Farben und Schrift)", "THÈME D'ANNOTATION (couleurs et police)", "TEMA DE ANOTACIÓN (colores y fuente)"),
        ["Brand colours for the “Brand” theme, e.g. #0B5FFF, #FF6A00, #111111"] = ("Markenfarben für das Thema „Brand“, z. B. #0B5FFF, #FF6A00", "Couleurs de marque pour le thème « Brand », p. ex. #0B5FFF, #FF6A00", "Colores de marca para el tema «Brand», p. ej. #0B5FFF, #FF6A00"),
        ["Brand font (optional, e.g. Inter, Segoe UI, Arial)"] = ("Markenschrift (optional)", "Police de marque (facultatif)", "Fuente de marca (opcional)"),
        ["CAPTURE PRESETS (your own capture types, each on its own shortcut)"] = ("AUFNAHME-VORLAGEN (eigene Aufnahmearten mit eigenem Kürzel)", "PRÉRÉGLAGES (vos propres captures, chacune avec son raccourci)", "AJUSTES DE CAPTURA (tus propios tipos, cada uno con su atajo)"),
        ["New preset…"] = ("Neue Vorlage…", "Nouveau préréglage…", "Nuevo ajuste…"),
        ["GLOBAL SHORTCUTS (click a box and press the keys)"] = ("TASTENKÜRZEL (Feld anklicken und Tasten drücken)", "RACCOURCIS (cliquez une case et appuyez sur les touches)", "ATAJOS (haz clic en un cuadro y pulsa las teclas)"),
        ["Default"] = ("Standard", "Par défaut", "Predeterminado"),
        ["SYSTEM"] = ("SYSTEM", "SYSTÈME", "SISTEMA"),
        ["Start Solvivan with Windows (runs in the notification area)"] = ("Solvivan mit Windows starten (im Infobereich)", "Lancer Solvivan avec Windows (zone de notification)", "Iniciar Solvivan con Windows (área de notificación)"),
        ["Click, then press the shortcut (e.g. Ctrl+Alt+K). Backspace clears it."] = ("Anklicken, dann das Kürzel drücken (z. B. Strg+Alt+K). Rücktaste löscht.", "Cliquez puis appuyez sur le raccourci (p. ex. Ctrl+Alt+K). Retour arrière l'efface.", "Haz clic y pulsa el atajo (p. ej. Ctrl+Alt+K). Retroceso lo borra."),
        ["Remove"] = ("Entfernen", "Retirer", "Quitar"),
        ["Edit"] = ("Bearbeiten", "Modifier", "Editar"),
        ["NAME"] = ("NAME", "NOM", "NOMBRE"),
        ["Delay (seconds)"] = ("Verzögerung (Sekunden)", "Délai (secondes)", "Retardo (segundos)"),
        ["EXTRAS (images)"] = ("EXTRAS (Bilder)", "EXTRAS (images)", "EXTRAS (imágenes)"),
        ["EFFECTS (images)"] = ("EFFEKTE (Bilder)", "EFFETS (images)", "EFECTOS (imágenes)"),
        ["AFTER CAPTURE"] = ("NACH DER AUFNAHME", "APRÈS LA CAPTURE", "DESPUÉS DE CAPTURAR"),
        ["File type"] = ("Dateityp", "Type de fichier", "Tipo de archivo"),
        ["SHORTCUT"] = ("TASTENKÜRZEL", "RACCOURCI", "ATAJO"),
        ["Save preset"] = ("Vorlage speichern", "Enregistrer le préréglage", "Guardar ajuste"),
        ["Include the mouse pointer (as a movable object)"] = ("Mauszeiger einschließen (verschiebbar)", "Inclure le pointeur (déplaçable)", "Incluir el puntero (movible)"),
        ["Rounded corners"] = ("Abgerundete Ecken", "Coins arrondis", "Esquinas redondeadas"),
        ["Choose…"] = ("Wählen…", "Choisir…", "Elegir…"),
        ["Convert"] = ("Konvertieren", "Convertir", "Convertir"),
        ["Save to"] = ("Speichern in", "Enregistrer dans", "Guardar en"),
        ["Watermark (optional)"] = ("Wasserzeichen (optional)", "Filigrane (facultatif)", "Marca de agua (opcional)"),
        ["Effects"] = ("Effekte", "Effets", "Efectos"),
        ["Copy Markdown"] = ("Markdown kopieren", "Copier le Markdown", "Copiar Markdown"),
        ["Type a size like 1280x720 (press S to try again)"] = ("Größe wie 1280x720 eingeben (S zum Wiederholen)", "Tapez une taille comme 1280x720 (S pour réessayer)", "Escribe un tamaño como 1280x720 (S para reintentar)"),
        ["Stop"] = ("Stopp", "Arrêter", "Detener"),
    };

    // ── public API ──────────────────────────────────────────────────────────

    /// <summary>Translate one English string, or return it unchanged.</summary>
    public static string T(string english)
    {
        // English needs no lookup because the source text is already English. An empty string
        // comes back as it is, and so does null, since IsNullOrEmpty accepts it. This keeps null
        // away from the dictionary, whose lookup throws on a null key. Reading Lang here may be
        // the call that first resolves the language.
        if (Lang == "en" || string.IsNullOrEmpty(english)) return english;
        // The lookup uses the dictionary's default string comparer, which is ordinal and
        // case-sensitive. A key must match character for character, including the runs of spaces
        // before shortcut hints and the tab in the copy-image entry. "Save" becomes "Speichern" in
        // German, while "save" or "Save " come back unchanged. "Save…" has a row of its own.
        if (!Table.TryGetValue(english, out var tr)) return english;
        // Picks the column for the active code: "de" reads the first element, "fr" the second, and
        // anything else the third. The getter only produces en, de, fr or es, and "en" already
        // returned above, so the default arm is the one reached for "es". Example: "Open" gives
        // "Öffnen", "Ouvrir" or "Abrir".
        return Lang switch
        {
            "de" => tr.De,
            "fr" => tr.Fr,
            _ => tr.Es,
        };
    }

    /// <summary>Translate a whole visual tree. Call once a window's elements exist.</summary>
    public static void Translate(DependencyObject root)
    {
        // Returns immediately when the app runs in English, since every string in the tree is then
        // already its own key. This also skips the whole walk, which would otherwise visit every
        // element under the root.
        if (Lang == "en") return;
        // Each call gets a fresh set. It stops one walk from handling an element twice when the
        // element can be reached by more than one route, such as the item collection and the
        // logical tree, or the visual and the logical tree. DependencyObject compares by
        // reference, so identity is what counts. A later call starts empty and looks up whatever
        // text is there by then, translated strings included. It changes such text only if it is
        // also an English key.
        var seen = new HashSet<DependencyObject>();
        // The walk starts at the given root, which the handlers in Install pass as a Window or a
        // ContextMenu. Any other element can be passed to translate just its subtree.
        Walk(root, seen);
    }

    /// <summary>
    /// Visits depth first. At each node it first rewrites the node's own text and tooltip, then
    /// descends into its context menu, its item collection, its visual children and finally its
    /// logical children, in that order. Each route can reach nodes the others miss, and the seen
    /// set merges them so that each element is handled once per call.
    /// </summary>
    static void Walk(DependencyObject d, HashSet<DependencyObject> seen)
    {
        // HashSet.Add returns false for an element already in the set, which ends this branch.
        // Without this check, an element reached through several routes would be rewritten and
        // descended into again.
        if (!seen.Add(d)) return;

        // Only the first matching case runs, so the order of the cases is a rule here. Window
        // derives from ContentControl and has to come before it, or its title would never be
        // examined. If a case's guard fails, the later cases are still tried, so a window whose
        // title is not a key can still have string content translated by the ContentControl case.
        switch (d)
        {
            // The length pattern rejects a null or empty title before ContainsKey is called, which
            // would throw on a null key. Example: a window titled "Settings" becomes "Paramètres"
            // in French. A title that only begins with "Settings" stays English, because only
            // whole strings match.
            case Window w when w.Title is { Length: > 0 } t && Table.ContainsKey(t):
                w.Title = T(t);
                break;
            // A TextBlock built from several inlines, such as plain text plus a bold run, is
            // skipped. Its Text reports the combined string, and setting Text would replace all
            // the inlines with one plain run and lose the formatting. With zero or one inline the
            // text can be swapped whole; "No captures yet" becomes "Aún no hay capturas" in
            // Spanish.
            case TextBlock tb when tb.Inlines.Count <= 1 && tb.Text is { Length: > 0 } txt && Table.ContainsKey(txt):
                tb.Text = T(txt);
                break;
            // Covers headered item controls such as MenuItem, where the label lives in Header
            // rather than Content. Only a plain string header is replaced here. A header that is
            // an element, for example a panel with an icon and a TextBlock, is left to the child
            // walks below, where an inner TextBlock is handled by the case above.
            case HeaderedItemsControl h when h.Header is string hh && Table.ContainsKey(hh):
                h.Header = T(hh);
                break;
            // Handles string content of buttons, labels, check boxes, radio buttons, combo box
            // items and any other ContentControl. Content that is not a string, such as an
            // element, is left to the child walks below, which reach any TextBlock inside it.
            // Example: a Button whose Content is "Delete" becomes "Löschen" in German.
            case ContentControl cc when cc.Content is string cs && Table.ContainsKey(cs):
                cc.Content = T(cs);
                break;
        }

        // Runs for every FrameworkElement, whichever case above matched or none, because one
        // element can carry both translatable text and a tooltip or context menu.
        if (d is FrameworkElement fe)
        {
            // Only a tooltip set as a plain string is replaced on this line. Example: "Copy
            // everything to the clipboard" becomes "Tout copier dans le presse-papiers" in French.
            if (fe.ToolTip is string tip && Table.ContainsKey(tip)) fe.ToolTip = T(tip);
            // A context menu attached through this property is not in the element's visual tree
            // while it is closed, so it is walked explicitly here. Items it already holds are
            // translated before the menu first opens. Items added afterwards are left to the
            // Opened handler that Install registers.
            if (fe.ContextMenu is { } menu) Walk(menu, seen);
        }

        // Items added directly to the collection are walked, such as MenuItem or ComboBoxItem
        // objects, even before a drop-down or submenu has been opened to show them. Items that are
        // plain strings or other data objects are not DependencyObjects and are skipped, so a
        // ComboBox filled with strings is not translated by this walk.
        if (d is ItemsControl ic)
            foreach (var item in ic.Items)
                if (item is DependencyObject io) Walk(io, seen);

        // VisualTreeHelper accepts only Visual and Visual3D and throws for any other
        // DependencyObject, such as a Run in a TextBlock, so the type check guards the call. This
        // route reaches elements that exist only through control templates, which the logical tree
        // does not list.
        if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
                Walk(VisualTreeHelper.GetChild(d, i), seen);

        // The logical tree reaches content the visual tree may not hold, such as the content of a
        // tab that is not selected. GetChildren also yields children that are not elements, such
        // as plain strings. OfType keeps only DependencyObjects so that each one can be walked,
        // and the seen set keeps elements found through both trees from being handled twice.
        foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            Walk(child, seen);
    }

    /// <summary>Hook every window as it loads, so windows added later are translated too.</summary>
    public static void Install()
    {
        // Class handlers apply to every instance of the type and its subclasses, so windows
        // created at any later time are covered without opting in. WPF offers no way to remove
        // them, so Install belongs in a single startup call. Inside the Window handler, Translate
        // runs before Access.Name, so anything Access.Name reads from the window already holds
        // translated text. Context menus get another walk on every opening, which picks up items
        // added since the previous one.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { Translate((DependencyObject)s); Access.Name((DependencyObject)s); }));

        // Context menus are opened later and their items are built in code.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => Translate((DependencyObject)s)));

        // Every button gets a name once it is loaded, so a screen reader can say
        // what it does. This is language-independent.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.ButtonBase),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Access.Name((DependencyObject)s)));
    }

    /// <summary>How many strings are translated — for a test.</summary>
    public static int Count => Table.Count;
}
