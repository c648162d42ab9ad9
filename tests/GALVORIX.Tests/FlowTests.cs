using BravelyAccount.Onboarding;
using GALVORIX.ViewModels;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>Jobs chained the way a user runs them, from the shell behind the licence gate.</summary>
[Collection(nameof(ShellTests))]
public class FlowTests
{
    public FlowTests()
    {
        NewUserHome("galvorix-flows-");
    }

    [Fact]
    public async Task AnEditSavedClosedAndReopenedCanStillBeUndone()
    {
        var shell = await GrantedAsync();

        var path = Path.Combine(Directory.CreateTempSubdirectory("flows-").FullName, "doc.pdf");
        await File.WriteAllBytesAsync(path, OnePagePdf());
        shell.OpenExternalFile(path);
        var vm = shell.Viewer!;
        await Until(() => vm.HasDocument && !vm.IsBusy);
        await vm.InsertBlankPageForTestsAsync();
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);
        await vm.HistorySettledForTestsAsync();

        await vm.CloseDocumentForTestsAsync();
        await vm.OpenPathAsync(path, "menu");
        Assert.Equal(2, vm.PageCount);
        // The step through the saved history keeps the view it leaves (the continuous view listens).
        var kept = 0;
        vm.KeepViewForHistoryStep += () => kept++;
        await vm.UndoForTestsAsync();
        await vm.HistorySettledForTestsAsync();
        Assert.Equal(1, vm.PageCount);
        Assert.Equal(1, kept);
    }
}
