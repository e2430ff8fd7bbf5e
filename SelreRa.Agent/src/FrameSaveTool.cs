using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SelreRa.Core.Agent;
using SelreRa.Core.Agent.Dto;
using SelreRa.Core.Agent.Schema;
using SelreRa.Core.Imaging;
using SelreRa.Core.IO;

namespace SelreRa.Agent;

// The frame_save agent tool, shared by all three apps (tool-reference/frame.md).
// The file is written where the viewer's own Save button writes it: under the
// configured output folder, on the render pool, named the way the app names
// it; what differs between the apps is only which frame is chosen for the
// saving (the one shown, the one paused on) and how it reaches its queue.
public static class FrameSaveTool
{
    public const string Name = "frame_save";
    public const string DefaultFolder = "Frames";

    // viewers: the product's own choice set ("dcp"; "input","output").
    public static string Schema(IReadOnlyList<string> viewers)
    {
        // A single-viewer product gets no viewer property, and additionalProperties false then
        // refuses one.
        var viewer = viewers.Count > 1
            ? "\"viewer\":{\"type\":\"string\",\"enum\":[" +
              string.Join(",", viewers.Select(v => "\"" + v + "\"")) +
              "],\"description\":\"Which viewer; default " + viewers[0] + ".\"},"
            : "";
        return "{\"type\":\"object\",\"properties\":{" + viewer +
            "\"what\":{\"type\":\"string\",\"enum\":[\"shown\",\"full\"],\"description\":\"shown: the picture as the viewer presents it; full: the frame decoded again at its own size and 16 bits. Default shown, or full for tiff and dpx.\"}," +
            "\"format\":{\"type\":\"string\",\"enum\":[\"png\",\"jpeg\",\"tiff\",\"dpx\"],\"description\":\"png and jpeg are 8-bit; tiff (16-bit) and dpx (10-bit) need full. Default png.\"}," +
            "\"burnIn\":{\"type\":\"boolean\",\"description\":\"Draw the source, timecode, frame, app and time on the saved frame. Default false.\"}," +
            "\"folder\":{\"type\":\"string\",\"description\":\"A folder name or path relative to the agent's output folder. Default " + DefaultFolder + ".\"}" +
            "},\"additionalProperties\":false}";
    }

    // save: the app's pipeline handle: which frame of which viewer, what
    // format, where, and whether the still is burnt in.
    public static AgentToolDef Def(string app, IReadOnlyList<string> viewers,
        OutputPathPolicy output, string outputName,
        Func<FrameSaveRequest, System.Threading.CancellationToken,
            Task<FrameSaveOutcome>> save, object? lockObj = null) =>
        new(Name,
            "Save the frame a viewer of " + app + " shows as an image file (the person sees the save in the status line), as the camera on the viewer does: shown (the picture as presented) or full (decoded again at its own size and 16 bits), png, jpeg, tiff (16-bit) or dpx (10-bit), with burn-in if asked. The file is named from the source, timecode and frame and is written under " +
            outputName + " (folder is relative to it); a taken name is numbered, nothing is replaced. Seek first to save another frame. Returns the path, size, format and the frame saved.",
            ToolTier.Compose, lockObj, Schema(viewers),
            c => Handle(c, viewers, output, save));

    private static async Task<object?> Handle(AgentCall c, IReadOnlyList<string> viewers,
        OutputPathPolicy output,
        Func<FrameSaveRequest, System.Threading.CancellationToken, Task<FrameSaveOutcome>> save)
    {
        // An absent viewer means the first in the product's list.
        var viewer = c.Str("viewer") ?? viewers[0];
        // Any unrecognised format value falls back to png.
        var format = (c.Str("format") ?? "png") switch
        {
            "jpeg" => FrameStillFormat.Jpeg,
            "tiff" => FrameStillFormat.Tiff,
            "dpx" => FrameStillFormat.Dpx,
            _ => FrameStillFormat.Png,
        };
        // With what omitted, tiff and dpx default to full; an explicit "shown" for them is refused
        // below.
        var full = c.Str("what") is { } w ? w == "full" : FrameStill.NeedsFull(format);
        if (FrameStill.NeedsFull(format) && !full)
            throw new AgentRefusal("invalid_params",
                FrameStill.FormatName(format) +
                " is written from a full-resolution frame: use what \"full\", or png or jpeg for the picture as shown.");

        // The folder is checked before saving, so a refused folder never starts the render.
        var folder = Folder(c.Str("folder"), output);
        try
        {
            var done = await save(new FrameSaveRequest(
                viewer, full, format, c.Bool("burnIn") ?? false, folder),
                c.Ct).ConfigureAwait(false);
            return new FrameSavedDto(2, viewer,
                UntrustedText.Of(done.Path, 2000),
                done.Width, done.Height,
                FrameStill.FormatName(done.Format), done.Full, done.BurnIn,
                done.Info.Frame, done.Info.Timecode, UntrustedText.Of(done.Info.Name ?? done.Info.Source, 200));
        }
        catch (FrameSaveRefusedException ex)
        {
            // Refusals from the pipeline keep their own wording and get their own code.
            throw new AgentRefusal("not_saved", ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AgentRefusal("write_failed",
                "The frame could not be written. On a Mac, check that the app may use the Documents folder (System Settings › Privacy & Security › Files and Folders).",
                ex.Message);
        }
    }

    // The folder an agent save lands in: the configured output folder (the
    // policy knows nothing about this tool), default Frames. The same fence as
    // every output path: under the output folder.
    public static string Folder(string? folder, OutputPathPolicy output)
    {
        var f = string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder.Trim();
        // The probe file name only lets the policy check the folder; nothing is written to it.
        var d = output.Check(Path.Combine(f, "frame.png"), allowOverwrite: false);
        // AlreadyExists with overwriting off means the probe path already exists, which is still an
        // allowed folder.
        if (!d.Allowed && d.Refusal != OutputRefusal.AlreadyExists) // "not a new file" means the dir exists
            throw new AgentRefusal("output", d.Reason ?? "That folder was refused.", d.Path);
        // The directory comes from the policy's resolved path, not the raw argument.
        return Path.GetDirectoryName(d.Path)!;
    }
}
