/*
 * Checks the review store and review records. A saved review loads back the same in a new store,
 * and a file that will not parse gives a blank review under its key and is set aside on the next
 * save. The one-person roster check fails when another person's marks or removed notes are in the
 * history.
 */
using SelreRa.Core.Review;
using Xunit;

namespace SelreRa.Tests.Core;

public class ReviewStoreTests
{
    [Fact]
    public void Save_ThenLoad_InANewStore_GivesTheSameReview()
    {
        var dir = Directory.CreateTempSubdirectory("selrera-review-").FullName;
        try
        {
            var review = new PackageReview { PackageKey = "abc123", Title = "Test Film" };
            // Each change takes its own timestamp and must be accepted, returning true.
            Assert.True(review.AddNote(new ReviewNote { Frame = 24, Text = "Dropout at the cut", Severity = NoteSeverity.Major },
                new DateTime(2024, 3, 15, 10, 0, 0, DateTimeKind.Utc)));
            Assert.True(review.SetVerdict(ReviewerDisposition.Fail, VerdictReason.Picture, "Dropout", "Ann",
                new DateTime(2024, 3, 15, 11, 0, 0, DateTimeKind.Utc)));
            new ReviewStore(dir).Save(review);

            var loaded = new ReviewStore(dir).Load("abc123");

            Assert.Equal("Test Film", loaded.Title);
            var note = Assert.Single(loaded.Notes);
            Assert.Equal("Dropout at the cut", note.Text);
            Assert.Equal(NoteSeverity.Major, note.Severity);
            // The first note added is numbered 1, and the number survives saving and loading.
            Assert.Equal(1, note.Number);
            // The verdict in force after loading is the Fail set above.
            Assert.Equal(ReviewerDisposition.Fail, ReviewerVerdicts.InForce(loaded)!.Disposition);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Lookup_UnreadableFile_FindsABlankReviewUnderItsKey_AndSaveKeepsTheOldFile()
    {
        var dir = Directory.CreateTempSubdirectory("selrera-review-").FullName;
        try
        {
            // The store's file name is the package key plus .json, so this broken file sits where
            // the lookup will read.
            var key = ReviewPackageKey.Of(dir, "cpl-1").Key;
            File.WriteAllText(Path.Combine(dir, key + ".json"), "{ not json");
            var store = new ReviewStore(dir);

            var look = store.Lookup(dir, "cpl-1", "Test Film");
            // An unreadable file still counts as found, with no notes, and the store records which
            // file it could not read.
            Assert.Equal(ReviewLookupKind.Found, look.Kind);
            Assert.Empty(look.Review.Notes);
            Assert.Equal(key + ".json", store.UnreadableFor(look.Review.PackageKey));

            // Saving renames the unreadable file with an .unreadable- suffix instead of
            // overwriting it, and then the store no longer reports it.
            store.Save(look.Review);
            Assert.Single(Directory.GetFiles(dir, key + ".json.unreadable-*"));
            Assert.Null(store.UnreadableFor(key));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AllByOnePerson_AnotherPersonsEarlierMarkOrRemovedNote_IsFalse()
    {
        var review = new PackageReview();
        var at = new DateTime(2024, 3, 15, 10, 0, 0, DateTimeKind.Utc);
        // Bob waives the finding and Ann confirms it an hour later. Bob's earlier mark still keeps
        // Ann from being the only person.
        Assert.True(review.SetFinding("fp1", "Check", "", "Error", "Bad", FindingStatus.Waived, "Known", "Bob", at));
        Assert.True(review.SetFinding("fp1", "Check", "", "Error", "Bad", FindingStatus.Confirmed, "Real", "Ann", at.AddHours(1)));

        Assert.False(RosterUse.AllByOnePerson(review, "Ann", ""));

        var removed = new PackageReview();
        // Bob's note, though removed, still counts against Ann even though her verdict is the only
        // one left.
        Assert.True(removed.AddNote(new ReviewNote { Text = "Dropout", Author = "Bob" }, at));
        Assert.True(removed.RemoveNote(removed.Notes[0].Id, at));
        Assert.True(removed.SetVerdict(ReviewerDisposition.Pass, VerdictReason.None, "", "Ann", at));
        Assert.False(RosterUse.AllByOnePerson(removed, "Ann", ""));
    }
}
