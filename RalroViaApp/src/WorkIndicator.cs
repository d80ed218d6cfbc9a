namespace RalroVia.App;

/// <summary>A modal "working…" layer over the window for an operation the user must wait for.</summary>
public static class WorkIndicator
{
    public static Task ModalOpen(MainWindow w, string text)
    {
        w.SetWorking(text);
        return Task.CompletedTask;
    }

    public static Task ModalClose(MainWindow w)
    {
        w.SetWorking(null);
        return Task.CompletedTask;
    }
}
