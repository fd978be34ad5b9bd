using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Xps.Packaging;
using VGCore = Corel.Interop.VGCore;
using Forms = System.Windows.Forms;

namespace Ralnolia
{
    // ─────────────────────────────────────────────────────────────────
    // DATA MODELS
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Neutral is listed first, so default(Tone) is Neutral.
    /// </summary>
    enum Tone { Neutral, Ok, Warn, Error, Gold }

    /// <summary>
    /// Values follow declaration order, starting with Name as 0; inserting or reordering a member
    /// shifts every later value.
    /// </summary>
    enum Field
    {
        Name,
        Number,
        Size,
        Remarks,
        FrontName,
        SleeveName,
        FrontNumber,
        ShortsNumber,
        ShortsName,
        ShortsSize,
        DepNo
    }
}
