/*
 * Pure helpers for material whose frame rate or frame size differs from the render. They list
 * candidate rate variants (speed, phase, interpreted) and framings, resample per-frame signatures
 * and audio under a variant, and turn a framing into a filter string or a pixel crop and pad.
 * After planning, Collapse merges options that land on the same real material and start, Reselect
 * may move an option to a sibling variant with a lower fine difference, and Resolve maps variant
 * ids and frames back to the real material. Variants are reached only through the variantOf,
 * siblingsOf and fineOf delegates, and the class keeps no state between calls.
 */
using System.Collections;
using System.Globalization;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.Decut;

/// <summary>
/// 変換アルゴリズム（フレームレート合わせ変換 / 画面サイズ合わせ変換）の、素材合わせ側の候補
/// （<c>specs/decut.tex</c> §13.1 〜 §13.4）。接続図の料理本体であるソース配列被覆（§10）には
/// 触れず、<see cref="DecutConform"/> が外から差し込む「候補の倍率」「画の整え方」の決め方を
/// 集めた純粋計算の層。どこにも参照を持たないので、単体でパイプラインへ差し込む前に直接叩ける。
/// </summary>
public static class DecutConformVariants
{
    /// <summary>
    /// Compared with the absolute fps difference in Rates, so 29.97 against 30 (a difference of
    /// 0.03) yields only the identity candidate.
    /// </summary>
    public const double SameRate = 0.5;   // 素材と仕上がりのフレームレートが同じとみなす差（fps）
    /// <summary>
    /// Compared with the relative deviation |srcAspect/renAspect − 1|, so 1920×1088 against
    /// 1920×1080 (about 0.0074) still counts as the same shape.
    /// </summary>
    public const double SameShape = 0.01; // 素材と仕上がりの縦横比が同じとみなす差

    // ─── 画面サイズ合わせ ────────────────────────────────────────

    /// <summary>
    /// 素材と仕上がりの画面サイズから作る置き方の候補（§13.3）。サイズが同じなら 1:1 は出さず、
    /// 縦横比が食い違うときだけ fit と fill を足す。
    /// </summary>
    public static IReadOnlyList<ConformFraming> Framings(int srcW, int srcH, int renW, int renH)
    {
        if (srcW <= 0 || srcH <= 0 || renW <= 0 || renH <= 0) return Array.Empty<ConformFraming>();
        var list = new List<ConformFraming>();
        bool same = Math.Abs((double)srcW / srcH / ((double)renW / renH) - 1) <= SameShape;
        // Equal sizes add nothing, so identical sizes return an empty list. 1920×1080 to 1280×720
        // gives only OneToOne, while 1440×1080 to 1920×1080 gives OneToOne, Fit and Fill.
        if (srcW != renW || srcH != renH) list.Add(ConformFraming.OneToOne);
        if (!same) { list.Add(ConformFraming.Fit); list.Add(ConformFraming.Fill); }
        return list;
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal mark in filter expressions, with at most six
    /// decimals and trailing zeros dropped: 2/3 becomes 0.666667 and 1.5 stays 1.5.
    /// </summary>
    private static string D(double x) => x.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// 置き方を写すビデオフィルタ（中央寄せ）。1:1 は crop と pad、fit は pad、fill は crop。
    /// 時間軸は変えない。
    /// </summary>
    public static string FramingFilter(ConformFraming framing, int srcW, int srcH, int renW, int renH)
    {
        double srcAspect = (double)srcW / srcH, renAspect = (double)renW / renH;
        switch (framing)
        {
            case ConformFraming.OneToOne:
            {
                // The crop share is render/source capped at 1, and the pad factor is the same
                // ratio floored at 1, so each axis is either cropped or padded. 1920×1080 to
                // 1280×720 crops both axes to 0.666667, 1280×720 to 1920×1080 pads both by 1.5,
                // and equal sizes give an empty string.
                double cx = Math.Min(1, renW / (double)srcW), cy = Math.Min(1, renH / (double)srcH);
                double px = Math.Max(1, renW / (double)srcW), py = Math.Max(1, renH / (double)srcH);
                var f = new List<string>();
                if (cx < 1 || cy < 1) f.Add($"crop=w=iw*{D(cx)}:h=ih*{D(cy)}");
                if (px > 1 || py > 1) f.Add($"pad=w=iw*{D(px)}:h=ih*{D(py)}:x=(ow-iw)/2:y=(oh-ih)/2");
                return string.Join(",", f);
            }
            case ConformFraming.Fit:
                // A wider source is padded in height by srcAspect/renAspect; otherwise it is
                // padded in width. A 1920×1080 source with a 4:3 render pads ih by 1.333333,
                // giving 1920×1440.
                return srcAspect > renAspect
                    ? $"pad=w=iw:h=ih*{D(srcAspect / renAspect)}:x=0:y=(oh-ih)/2"
                    : $"pad=w=iw*{D(renAspect / srcAspect)}:h=ih:x=(ow-iw)/2:y=0";
            // Fill crops the longer axis instead, so the same 16:9 source keeps iw*0.75, which is
            // 1440×1080.
            case ConformFraming.Fill:
                return srcAspect > renAspect
                    ? $"crop=w=iw*{D(renAspect / srcAspect)}:h=ih"
                    : $"crop=w=iw:h=ih*{D(srcAspect / renAspect)}";
            default:
                return "";
        }
    }

    // ─── フレームレート合わせ ──────────────────────────────────────

    /// <summary>速度 <paramref name="speed"/> の取元経路の位相（§13.2）。
    /// 繰り返しが読み取れるまでの長さ（<paramref name="speed"/>·q の小数部が 0.002 未満になる最小の q、
    /// q ≤ 8）に限る。恒等（1:1）は位相 0 だけになる。</summary>
    public static IReadOnlyList<double> Phases(double speed)
    {
        int q = 8;
        // For speed 0.8 the first hit is b=5 (0.8·5 = 4), giving phases 0, 0.2, 0.4, 0.6 and 0.8.
        // Speed 0.5 gives 0 and 0.5, and speed 1 gives only 0. If no b up to 8 lands near an
        // integer, eight phases result.
        for (int b = 1; b <= 8; b++)
            if (Math.Abs(speed * b - Math.Round(speed * b)) < .002) { q = b; break; }
        return Enumerable.Range(0, q).Select(k => k / (double)q).ToList();
    }

    /// <summary>
    /// 取元経路を動かす候補（§13.2）。
    /// レートが不明か同じ（差が <see cref="SameRate"/> 以下）なら恒等だけを出す。
    /// 異なれば比（素材/仕上がり）の位相（<see cref="Phases"/>）ごとの候補と、最後に
    /// 解釈（`interpreted`、速度 1・位相 0）の候補を出す。
    /// </summary>
    public static IEnumerable<(double speed, double phase, bool interpreted)> Rates(double srcFps, double renFps)
    {
        // A non-positive rate counts as unknown. Unknown or near-equal rates give the single
        // identity tuple.
        if (srcFps <= 0 || renFps <= 0 || Math.Abs(srcFps - renFps) <= SameRate)
        {
            yield return (1, 0, false);
            yield break;
        }
        // A 24 fps source with a 30 fps render gives speed 0.8, so five phased candidates are
        // yielded, then the interpreted one, six in all.
        double speed = srcFps / renFps; // 素材 → 仕上がり（≤ 1 ならスロー）
        foreach (double ph in Phases(speed)) yield return (speed, ph, false);
        yield return (1, 0, true);
    }

    /// <summary>
    /// 取元 <paramref name="v"/> の視点で粗い軸 <paramref name="coarse"/> と細い列
    /// <paramref name="fine"/>（フレーム毎 4 語、無ければ空）を再標本化する（<c>specs/decut.tex</c>
    /// §13.2）。実フレームが元の軸を越えたら打ち切る。
    /// 恒等と解釈はそのまま返す。
    /// </summary>
    public static (ulong[] coarse, ulong[] fine) Resample(ulong[] coarse, ulong[] fine, ConformVariant v)
    {
        if (v.Interpreted || (v.Speed == 1 && v.Phase == 0)) return (coarse, fine);
        // n estimates how many output frames have a real frame below coarse.Length, treating frame
        // k as Phase + k·Speed. For 100 frames at speed 0.8 and phase 0.2 it is floor(99.8/0.8)+1
        // = 124, and an empty axis gives 0. The trim loop then drops trailing frames whose
        // RealFrame still runs past the axis.
        int n = Math.Max(0, (int)Math.Floor((coarse.Length - 1 - v.Phase) / v.Speed) + 1);
        while (n > 0 && v.RealFrame(n - 1) >= coarse.Length) n--;
        var nc = new ulong[n];
        // Fine words are carried only when there are at least four per coarse frame; otherwise the
        // result's fine list is empty.
        var nf = new ulong[fine.Length >= coarse.Length * 4 ? n * 4 : 0];
        for (int k = 0; k < n; k++)
        {
            int r = v.RealFrame(k);
            nc[k] = coarse[r];
            if (nf.Length > 0) Array.Copy(fine, r * 4, nf, k * 4, 4);
        }
        return (nc, nf);
    }

    /// <summary>
    /// 実素材の音声標本を取元 <paramref name="v"/> の視点で再標本化する（<c>specs/decut.tex</c>
    /// §13.2）。恒等はそのまま返す。
    /// 解釈は再標本化を打ち切る（null）。
    /// </summary>
    public static uint[] ResampleAudio(uint[] audio, ConformVariant v)
    {
        // Interpreted always yields null. Otherwise null audio comes back as it is.
        if (audio == null || v.Interpreted) return v.Interpreted ? null : audio;
        if (v.Speed == 1 && v.Phase == 0) return audio;
        var list = new List<uint>();
        // One sample is taken per output frame until RealFrame(k) reaches the end of audio, so the
        // loop depends on RealFrame growing with k.
        for (int k = 0; ; k++)
        {
            int r = v.RealFrame(k);
            if (r >= audio.Length) break;
            list.Add(audio[r]);
        }
        return list.ToArray();
    }

    // ─── 決断の集まりの統合（§13.1 の集まり）────────────────

    /// <summary>
    /// 同じ実素材のほぼ同じ開始（<paramref name="sameAlignmentFrames"/> × 速度 以内）に立った候補を
    /// 一つに畳む（<c>specs/decut.tex</c> §13.1 の集まり）。
    /// FineBits（解釈には <paramref name="interpretedPenaltyBits"/> の罰を足す）が小さく、被覆がほぼ
    /// 劣らない候補を残し、並びは元の順のまま。
    /// </summary>
    public static ConformPlan Collapse(ConformPlan plan, Func<string, ConformVariant> variantOf,
        int sameAlignmentFrames = 12, int interpretedPenaltyBits = 4)
    {
        // A missing FineBits counts as int.MaxValue/2, which leaves room for the added penalty
        // without overflow. With the default 4, an interpreted option at 7 bits scores 11 and
        // loses to a plain option at 10.
        int penalty(ConformOption x) => (x.FineBits ?? int.MaxValue / 2)
            + (variantOf(x.SourceId)?.Interpreted == true ? interpretedPenaltyBits : 0);
        var shots = new List<ConformShot>();
        foreach (var s in plan.Shots)
        {
            // Each entry keeps the index of its group's first option, so a replacement takes that
            // earlier position, and sorting by k restores the original order.
            var chosen = new List<(ConformOption o, int k)>();
            for (int k = 0; k < s.Options.Count; k++)
            {
                var o = s.Options[k];
                var v = variantOf(o.SourceId);
                string real = v?.RealId ?? o.SourceId;
                int start = v?.RealFrame(o.SourceStartFrame) ?? o.SourceStartFrame;
                // Two options group when they share the real id and their real starts differ by at
                // most sameAlignmentFrames times the incoming option's speed, floored at 1. With
                // the defaults and speed ≤ 1 this is 12 frames. The test uses each group's
                // currently kept option.
                int i = chosen.FindIndex(t => (variantOf(t.o.SourceId)?.RealId ?? t.o.SourceId) == real
                    && Math.Abs((variantOf(t.o.SourceId)?.RealFrame(t.o.SourceStartFrame) ?? t.o.SourceStartFrame) - start)
                       <= sameAlignmentFrames * Math.Max(1, v?.Speed ?? 1));
                // A replacement needs a strictly lower penalty and coverage no more than 0.005
                // below the kept option's; for example, 0.897 can replace 0.900.
                if (i < 0) chosen.Add((o, k));
                else if (penalty(o) < penalty(chosen[i].o) && o.Coverage >= chosen[i].o.Coverage - .005)
                    chosen[i] = (o, chosen[i].k);
            }
            shots.Add(s with { Options = chosen.OrderBy(t => t.k).Select(t => t.o).ToList() });
        }
        return plan with { Shots = shots };
    }

    /// <summary>
    /// 決断点を同じ実素材の別の取元（兄弟）から取り直す（<c>specs/decut.tex</c> §13.1）。
    /// 候補の開始に当たる兄弟の位置のまわり ±<paramref name="reach"/> フレームを細い列の差で測り、
    /// <paramref name="moveBits"/> 以上良くなるときだけ付け替える。静止写真の区間はそのまま残す。
    /// </summary>
    public static ConformPlan Reselect(ConformPlan plan, ulong[] renderFine,
        Func<string, ConformVariant> variantOf, Func<string, IReadOnlyList<ConformVariant>> siblingsOf,
        Func<string, ulong[]> fineOf, int reach = 6, int moveBits = 2)
    {
        // Without render fine signatures nothing can be measured, so the plan is returned
        // unchanged.
        if (renderFine == null) return plan;
        var shots = new List<ConformShot>();
        foreach (var s in plan.Shots)
        {
            if (s.StillPicture) { shots.Add(s); continue; }
            var opts = s.Options.Select(x =>
            {
                var v = variantOf(x.SourceId);
                if (v == null) return x;
                int start0 = v.RealFrame(x.SourceStartFrame);
                var best = x;
                // A missing FineBits counts as int.MaxValue, so any measured sibling result of at
                // most int.MaxValue − moveBits wins.
                int bestBits = x.FineBits ?? int.MaxValue;
                foreach (var sib in siblingsOf(v.RealId))
                {
                    if (sib.Id == x.SourceId) continue;
                    var fine = fineOf(sib.Id);
                    if (fine == null) continue;
                    // center maps the real start into the sibling's own frame index, treating
                    // sibling frame k as real frame Phase + k·Speed. With start0 100, speed 0.8
                    // and phase 0.2, it is round(124.75) = 125. Interpreted or speed-1 siblings
                    // only subtract the phase.
                    int center = sib.Interpreted || sib.Speed == 1
                        ? start0 - (int)sib.Phase : (int)Math.Round((start0 - sib.Phase) / sib.Speed);
                    // All 2·reach+1 offsets are measured, which is 13 with the default reach of 6.
                    for (int d = -reach; d <= reach; d++)
                    {
                        var b = DecutConformConfirm.MedianBits(renderFine, s.RenderStart, fine, center + d, s.Frames);
                        // bestBits tightens after each move, so every later offset or sibling must
                        // beat the latest best by moveBits. With bestBits 10 and moveBits 2, a
                        // result must be 8 or less. Null medians are skipped.
                        if (b == null || b.Value > bestBits - moveBits) continue;
                        bestBits = b.Value;
                        best = x with { SourceId = sib.Id, SourceStartFrame = center + d, FineBits = b.Value };
                    }
                }
                return best;
            }).ToList();
            shots.Add(s with { Options = opts });
        }
        return plan with { Shots = shots };
    }

    /// <summary>
    /// 変換済みの取元で立てた立案を実素材に戻す。候補・落選・書き出しの取元を実素材のキーへ、
    /// 開始を実素材のフレームへ写し、候補には速度（解釈は 1）・取元レート・置き方を載せる。
    /// </summary>
    public static ConformPlan Resolve(ConformPlan plan, Func<string, ConformVariant> variantOf)
    {
        var shots = plan.Shots.Select(s => s with
        {
            Options = s.Options.Select(x =>
            {
                // Interpreted variants report speed 1; options without a variant stay as they are.
                var v = variantOf(x.SourceId);
                return v == null ? x : x with
                {
                    SourceId = v.RealId, SourceStartFrame = v.RealFrame(x.SourceStartFrame),
                    Speed = v.Interpreted ? 1 : v.Speed, SourceFps = v.SourceFps, Framing = v.Framing,
                };
            }).ToList(),
        }).ToList();
        // 落選は実素材へ戻し、重なる区間で同じ取元が選ばれているものを除き、
        // 区間と取元ごとに FineBits の最小の一つを残す
        var rejected = plan.Rejected.Select(r =>
        {
            // Rejected entries are mapped first so that the overlap test (inclusive at both ends)
            // and the grouping compare real ids and real frames.
            var v = variantOf(r.SourceId);
            return v == null ? r
                : r with { SourceId = v.RealId, SourceStartFrame = v.RealFrame(r.SourceStartFrame) };
        }).Where(r => !shots.Any(s => s.RenderStart <= r.RenderEnd && s.RenderEnd >= r.RenderStart
            && s.Options.Any(o => o.SourceId == r.SourceId)))
            .GroupBy(r => (r.RenderStart, r.RenderEnd, r.SourceId))
            .Select(g => g.OrderBy(r => r.FineBits).First()).ToList();
        // 書き出しは実素材ごとに最大値を残す
        var exportsFinal = new Dictionary<string, int>(StringComparer.Ordinal);
        // Several variants of one real source fold into one key: 120 and 80 become 120. Because a
        // missing key counts as 0, a lone negative value becomes 0.
        foreach (var kv in plan.Exports)
        {
            string k = variantOf(kv.Key)?.RealId ?? kv.Key;
            exportsFinal[k] = Math.Max(kv.Value, exportsFinal.TryGetValue(k, out var starts) ? starts : 0);
        }
        return plan with { Shots = shots, Rejected = rejected, Exports = exportsFinal };
    }

    /// <summary>置き方ごとの割合（crop の幅・高さ、pad の幅・高さ）。</summary>
    public static (double x, double y, double w, double h) FramingShares(
        ConformFraming framing, int srcW, int srcH, int renW, int renH)
    {
        // Full or invalid sizes give factors of 1, which leave the image unchanged.
        if (framing == ConformFraming.Full || srcW <= 0 || srcH <= 0 || renW <= 0 || renH <= 0)
            return (1, 1, 1, 1);
        // The tuple holds the crop width and height shares, then the pad width and height factors,
        // the same numbers FramingFilter writes. Fill from 16:9 to 4:3 gives (0.75, 1, 1, 1).
        double sa = (double)srcW / srcH, ra = (double)renW / renH;
        switch (framing)
        {
            case ConformFraming.OneToOne:
                return (Math.Min(1, renW / (double)srcW), Math.Min(1, renH / (double)srcH),
                        Math.Max(1, renW / (double)srcW), Math.Max(1, renH / (double)srcH));
            case ConformFraming.Fit:
                return sa > ra ? (1, 1, 1, sa / ra) : (1, 1, ra / sa, 1);
            case ConformFraming.Fill:
                return sa > ra ? (ra / sa, 1, 1, 1) : (1, sa / ra, 1, 1);
            default:
                return (1, 1, 1, 1);
        }
    }

    /// <summary>
    /// 画像に置き方 <paramref name="framing"/> を写す（<see cref="FramingShares"/> の割合で中央を
    /// 切り出し、余白を足して中央へ置く）。時間軸は変えない。
    /// </summary>
    public static RaldenixImage FrameImage(RaldenixImage img, ConformFraming framing,
        int srcW, int srcH, int renW, int renH)
    {
        if (img.IsEmpty || framing == ConformFraming.Full || srcW <= 0 || srcH <= 0 || renW <= 0 || renH <= 0) return img;
        // The shares are applied to the image's own pixel size rather than to srcW and srcH, so a
        // scaled image is framed in the same proportions.
        var (cx, cy, px, py) = FramingShares(framing, srcW, srcH, renW, renH);
        // The crop stays at least 1 pixel on each axis and is centred by halving the leftover.
        int w = Math.Max(1, (int)Math.Round(img.Width * cx)), h = Math.Max(1, (int)Math.Round(img.Height * cy));
        int sx = (img.Width - w) / 2, sy = (img.Height - h) / 2;
        // The padded size never drops below the crop. Fitting 1920×1080 to 4:3 gives dh 1440 and
        // oy 180.
        int dw = Math.Max(w, (int)Math.Round(w * px)), dh = Math.Max(h, (int)Math.Round(h * py));
        int ox = (dw - w) / 2, oy = (dh - h) / 2;
        var outp = new byte[dw * dh * 4];
        // The new buffer starts zeroed, so setting every fourth byte to 255 leaves the margins
        // opaque black.
        for (int a = 3; a < outp.Length; a += 4) outp[a] = 255; // 余白は不透明の黒
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(img.Pixels, (sy + y) * img.Stride + sx * 4, outp, ((oy + y) * dw + ox) * 4, w * 4);
        return new RaldenixImage(dw, dh, outp);
    }

    /// <summary>写真の包み枠（[0,1]×[0,1]）の範囲を切り出す。時間軸を変えない。</summary>
    public static RaldenixImage FrameImage(RaldenixImage img, PictureBox box)
    {
        if (img.IsEmpty || box == PictureBox.Whole) return img;
        // Box sizes are clamped between 1 pixel and the full image, and the origin is shifted so
        // the box stays inside. Width 1000 with X 0.9 and W 0.2 gives w 200 and x 800 instead of
        // 900.
        int w = Math.Clamp((int)Math.Round(img.Width * box.W), 1, img.Width);
        int h = Math.Clamp((int)Math.Round(img.Height * box.H), 1, img.Height);
        int x = Math.Clamp((int)Math.Round(img.Width * box.X), 0, img.Width - w);
        int y = Math.Clamp((int)Math.Round(img.Height * box.Y), 0, img.Height - h);
        var outp = new byte[w * h * 4];
        for (int r = 0; r < h; r++)
            Buffer.BlockCopy(img.Pixels, (y + r) * img.Stride + x * 4, outp, r * w * 4, w * 4);
        return new RaldenixImage(w, h, outp);
    }

    // ─── UI の表示 ────────────────

    /// <summary>
    /// 仕上がり <paramref name="renderFrames"/> 枚に当たる取元のコマ数。速度が 1 でなければ
    /// 速度倍して丸める。
    /// </summary>
    public static int SourceFrames(ConformOption o, int renderFrames)
        => o.Speed != 1 ? (int)Math.Round(renderFrames * o.Speed) : renderFrames;

    /// <summary>
    /// 取元 <paramref name="o"/> の実時間の割合（%）= 100 × 速度 × 仕上がりの FPS ÷ 取元の FPS。
    /// どちらかのレートが不明なら 100。
    /// </summary>
    public static double RealTimePercent(ConformOption o, double renderFps)
        => o.SourceFps > 0 && renderFps > 0 ? 100 * o.Speed * renderFps / o.SourceFps : 100;
}
