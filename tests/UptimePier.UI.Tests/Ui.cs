namespace UptimePier.UI.Tests;

/// <summary>One UI thread, with its message loop, for every test. Mono's WinForms posts each await
/// back to the thread that made its synchronization context first, so forms live on that thread only.</summary>
public static class Ui
{
    private static readonly Control Marshal = Start();

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    private static Control Start()
    {
        // Xvfb resets, refusing connections for a moment, each time its last client leaves. A connection
        // held for the whole run keeps it from resetting just as WinForms opens its own.
        for (int i = 0; i < 100 && XOpenDisplay(IntPtr.Zero) == IntPtr.Zero; i++) Thread.Sleep(100);
        Control? marshal = null;
        Exception? failed = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // A thread's exception would end it silently under the test host, leaving every test waiting.
            try
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                marshal = new Control();
                _ = marshal.Handle;
            }
            catch (Exception e) { failed = e; }
            ready.Set();
            if (failed is null) Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal ?? throw new InvalidOperationException($"The UI thread could not start on DISPLAY={Environment.GetEnvironmentVariable("DISPLAY")}.", failed);
    }

    public static Task Run(Action job) => Run(() => { job(); return Task.CompletedTask; });

    public static Task Run(Func<Task> job)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Marshal.BeginInvoke(new Action(async () =>
        {
            try { await job(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }));
        return done.Task;
    }
}
