/*
 * Checks that DraftStore replaces a draft's file when the same draft is saved again and counts the
 * files it cannot read. It also checks that CmrDraft.Validate reports missing, invalid and wrongly
 * formatted values, while each sample passes.
 */
using System.IO;
using System.Linq;
using ProgramCmr;
using Xunit;

public class DraftTests
{
    [Fact]
    public void DraftSavedTwiceIsUpdatedInPlaceAndUnreadableFilesAreCounted()
    {
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var store = new DraftStore(folder);
        var draft = Samples.Create(1);
        store.Save(draft);
        draft.Fields["order"] = "TEST-UPDATE";
        store.Save(draft);
        // One file is cut-off JSON, and the other has an Id but no goods. Both count as
        // unreadable, which leaves only the saved draft.
        File.WriteAllText(Path.Combine(folder, "uszkodzony.json"), "{\"Id\":");
        File.WriteAllText(Path.Combine(folder, "bez-towarow.json"), "{\"Id\":\"" + System.Guid.NewGuid() + "\",\"Fields\":[]}");

        var back = store.LoadAll(out int unavailable).Single();

        // Two bad files, while the draft saved twice counts only once.
        Assert.Equal(2, unavailable);
        Assert.Equal(draft.Id, back.Id);
        Assert.Equal("TEST-UPDATE", back.Get("order"));
        Assert.Equal(draft.Get("sender"), back.Get("sender"));
        Assert.Equal(draft.Goods.Select(row => row.Description + row.Weight), back.Goods.Select(row => row.Description + row.Weight));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ValidateGivesTheMessagesThatTheSelfTestMatches()
    {
        Assert.Contains("Uzupełnij: 1. Nadawca.", new CmrDraft().Validate());
        Assert.Contains("Dodaj co najmniej jedną pozycję towarową.", new CmrDraft().Validate());
        var draft = Samples.Create(2);
        draft.Goods[0].Weight = "-2";
        Assert.Contains(draft.Validate(), error => error.Contains("dodatnimi"));
        // 31 February does not exist, and the year-first date after it is refused as well.
        draft.Fields["issueDate"] = "31.02.2026";
        Assert.Contains(draft.Validate(), error => error.Contains("datę wystawienia"));
        draft.Fields["pickupDate"] = "2026-11-20";
        Assert.Contains(draft.Validate(), error => error.Contains("datę przyjęcia"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void EachSampleValidatesClean(int index)
    {
        Assert.Empty(Samples.Create(index).Validate());
    }
}
