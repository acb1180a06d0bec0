/*
 * Stand-in for the support window's string table, which is not part of this source. The real
 * texts are hidden from a reader and are not reproduced here: each entry returns a placeholder,
 * its own name. Where the code fixes the form of an entry (the empty fallback, a time format, the
 * name of the NotifyIcon method it looks up), the entry returns the plainest value of that form.
 */
namespace App.Formatting;

internal static class StringTable
{
    public static string TextEntry35() => "";
    public static string TextEntry58() => nameof(TextEntry58);
    public static string TextEntry90() => nameof(TextEntry90);
    public static string TextEntry126() => nameof(TextEntry126);
    public static string TextEntry149() => nameof(TextEntry149);
    public static string TextEntry150() => nameof(TextEntry150);
    public static string TextEntry177() => nameof(TextEntry177);
    public static string TextEntry178() => nameof(TextEntry178);
    public static string TextEntry179() => nameof(TextEntry179);
    public static string TextEntry180() => nameof(TextEntry180);
    public static string TextEntry181() => nameof(TextEntry181);
    public static string TextEntry182() => nameof(TextEntry182);
    public static string TextEntry183() => nameof(TextEntry183);
    public static string TextEntry184() => nameof(TextEntry184);
    public static string TextEntry185() => nameof(TextEntry185);
    public static string TextEntry186() => nameof(TextEntry186);
    public static string TextEntry187() => nameof(TextEntry187);
    public static string TextEntry188() => nameof(TextEntry188);
    public static string TextEntry189() => "ShowContextMenu";
    public static string TextEntry190() => nameof(TextEntry190);
    public static string TextEntry191() => nameof(TextEntry191);
    public static string TextEntry192() => nameof(TextEntry192);
    public static string TextEntry193() => "t";
    public static string TextEntry194() => nameof(TextEntry194);
    public static string TextEntry195() => nameof(TextEntry195);
    public static string TextEntry196() => nameof(TextEntry196);
    public static string TextEntry197() => nameof(TextEntry197);
    public static string TextEntry198() => nameof(TextEntry198);
    public static string TextEntry199() => nameof(TextEntry199);
    public static string TextEntry200() => nameof(TextEntry200);
    public static string TextEntry233() => nameof(TextEntry233);
    public static string TextEntry254() => nameof(TextEntry254);
    public static string TextEntry265() => nameof(TextEntry265);
    public static string TextEntry266() => nameof(TextEntry266);
    public static string TextEntry267() => nameof(TextEntry267);
    public static string TextEntry268() => nameof(TextEntry268);
    public static string TextEntry270() => nameof(TextEntry270);
    public static string TextEntry271() => nameof(TextEntry271);
    public static string TextEntry272() => nameof(TextEntry272);
    public static string TextEntry273() => nameof(TextEntry273);
    public static string TextEntry274() => nameof(TextEntry274);
    public static string TextEntry275() => nameof(TextEntry275);
    public static string TextEntry276() => nameof(TextEntry276);
    public static string TextEntry277() => nameof(TextEntry277);
    public static string TextEntry278() => nameof(TextEntry278);
    public static string TextEntry279() => nameof(TextEntry279);
    public static string TextEntry280() => nameof(TextEntry280);
    public static string TextEntry281() => nameof(TextEntry281);
    public static string TextEntry282() => nameof(TextEntry282);
    public static string TextEntry283() => nameof(TextEntry283);
    public static string TextEntry284() => nameof(TextEntry284);
    public static string TextEntry285() => nameof(TextEntry285);
    public static string TextEntry286() => nameof(TextEntry286);
    public static string TextEntry287() => nameof(TextEntry287);
    public static string TextEntry288() => nameof(TextEntry288);
    public static string TextEntry289() => nameof(TextEntry289);
    public static string TextEntry290() => nameof(TextEntry290);
    public static string TextEntry291() => nameof(TextEntry291);
    public static string TextEntry292() => nameof(TextEntry292);
    public static string TextEntry293() => nameof(TextEntry293);
    public static string TextEntry294() => nameof(TextEntry294);
    public static string TextEntry295() => nameof(TextEntry295);
    public static string TextEntry296() => nameof(TextEntry296);
    public static string TextEntry297() => nameof(TextEntry297);
    public static string TextEntry298() => nameof(TextEntry298);
    public static string TextEntry299() => nameof(TextEntry299);
    public static string TextEntry300() => nameof(TextEntry300);
}
