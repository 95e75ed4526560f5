using MediaTagger.Dom;
using MediaTagger.Logic;
using MediaTagger.Services;
using MediaTagger.Utils;

namespace MediaTagger.Tests;

public class RulesTests
{
    [Test]
    public void FileSizesAndTypes()
    {
        Assert.That(1023L.ToFileSize(), Is.EqualTo("1023 B"));
        Assert.That(1536L.ToFileSize(), Is.EqualTo("1.5 KB"));
        Assert.That((5L << 30).ToFileSize(), Is.EqualTo("5 GB"));
        Assert.That(FileService.IsImageFile(new FileInfo("a.JPG")), Is.True);
        Assert.That(FileService.IsImageFile(new FileInfo("a.mp4")), Is.False);
        Assert.That(FileService.IsVideoFile("b.MKV"), Is.True);
        Assert.That(FileService.IsVideoFile("b.txt"), Is.False);
    }

    [Test]
    public void PoolHandsOutAtMostItsCountAndReusesFreedControls()
    {
        var pool = new ImageControlsPool(2, new Size(50, 40));
        var first = pool.GetControl()!;
        var second = pool.GetControl()!;
        Assert.That(pool.GetControl(), Is.Null);
        pool.FreeControl(first);
        Assert.That(pool.GetControl(), Is.SameAs(first));
        Assert.That(first.Size, Is.EqualTo(new Size(50, 40)));

        pool.FreeControl(second);
        pool.UpdateControlsCount(1);
        Assert.That(second.IsDisposed, Is.True);
        Assert.That(pool.GetControl(), Is.Null);
    }

    [Test]
    public void FocusCameraGlidesToEachRegionAndBack()
    {
        var regions = new[] { new FocusRegion(0.5, 0.5, 0.25, 0.25), new FocusRegion(0.95, 0.95, 0.05, 0.05) };
        var camera = new FocusCamera(400, 300, 4.0 / 3, regions, 3, 5);
        Assert.That(camera.TotalSeconds, Is.EqualTo(FocusCamera.PlannedSeconds(2, 3, 5)).And.EqualTo(12).Within(1e-9));
        Assert.That(camera.Evaluate(0), Is.EqualTo(new FocusView(200, 150, 400)));

        var middle = camera.Evaluate(0.8 + 0.8);
        Assert.That(middle.Cx, Is.EqualTo(225).Within(1e-9));
        Assert.That(middle.Width, Is.EqualTo(Math.Sqrt(400 * 115)).Within(1e-6));
        var first = camera.Evaluate(3.4);
        Assert.That(first.Cx, Is.EqualTo(250).Within(1e-9));
        Assert.That(first.Cy, Is.EqualTo(187.5).Within(1e-9));
        Assert.That(first.Width, Is.EqualTo(115).Within(1e-9));

        // A tiny region in the corner is widened to a tenth of the image and kept inside it.
        var corner = camera.Evaluate(0.8 + 4.6 + 1.6 + 1);
        Assert.That(corner.Width, Is.EqualTo(40).Within(1e-9));
        Assert.That(corner.Cx, Is.EqualTo(380).Within(1e-9));
        Assert.That(corner.Cy, Is.EqualTo(285).Within(1e-9));
        Assert.That(camera.Evaluate(100), Is.EqualTo(new FocusView(200, 150, 400)));

        var still = new FocusCamera(400, 300, 0, [], 3, 5, drift: false);
        Assert.That(still.IsStatic, Is.True);
        Assert.That(still.Evaluate(2), Is.EqualTo(new FocusView(200, 150, 400)));
    }

    [Test]
    public void TagsAreSavedPerFolderMergedAndFiltered()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mt_tags_" + Guid.NewGuid().ToString("N")));
        try
        {
            var a = new FileInfo(Path.Combine(dir.FullName, "a.jpg"));
            var b = new FileInfo(Path.Combine(dir.FullName, "b.jpg"));
            File.WriteAllText(a.FullName, "");
            File.WriteAllText(b.FullName, "");
            var settings = new Settings { Tags = [new TagDef { Name = "Stars", Type = TagType.Stars }] };
            var tagging = new TaggingService(settings);
            tagging.LoadTaggings(dir.FullName);
            tagging.SetTagForFiles([a, b], "Stars", "2");
            tagging.SetTagForFiles([a], "Stars", "4");
            tagging.SaveTaggings(dir.FullName);

            var reread = new TaggingService(settings);
            reread.LoadTaggings(dir.FullName);
            Assert.That(reread.GetMergedTaggings([a]).Single().Value, Is.EqualTo("4"));
            Assert.That(reread.GetMergedTaggings([a, b]).Single().Value, Is.Null.Or.Empty);
            var filter = new Dictionary<string, List<string>> { ["Stars"] = ["4"] };
            Assert.That(reread.FileMatchesFilter(a, filter), Is.True);
            Assert.That(reread.FileMatchesFilter(b, filter), Is.False);
            Assert.That(reread.FileMatchesFilter(b, new() { [TaggingService.MediaTypeFilterKey] = ["Video"] }), Is.False);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
