using System;
using System.Threading;
using System.Windows.Forms;

namespace Valnovik.Common;

public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _quit;
    private RegisteredWaitHandle? _showWait;
    private RegisteredWaitHandle? _quitWait;
    private bool _disposed;

    private SingleInstance(ProductInfo product, Mutex mutex)
    {
        _mutex = mutex;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName(product));
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName(product));
    }

    public static SingleInstance? Claim(ProductInfo product)
    {
        // Created unowned, so ownership comes only from the zero-time wait below, which also
        // reports an abandoned holder.
        var mutex = new Mutex(false, MutexName(product));
        bool owned;
        try
        {
            owned = mutex.WaitOne(0);                 // zero wait time, claim now or not
        }
        catch (AbandonedMutexException)
        {
            owned = true;                             // we own it, the previous owner never let go
        }

        if (owned)
        {
            return new SingleInstance(product, mutex);
        }

        mutex.Dispose();
        Signal(ShowName(product), allowForeground: true);   // bring the running copy forward
        return null;
    }

    // Show and Quit use one thread pool wait each.
    public void BringForwardOnRequest(Form form, Action? show = null, Action? quit = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Dropping the earlier waits keeps one callback per signal when this is called again.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);

        // With an infinite timeout and repeated waits, every Set of the auto-reset event runs the
        // callback again until it is unregistered.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => OnUi(form,
            show ?? (() => Restore(form))), null, -1, false);
        _quitWait = ThreadPool.RegisterWaitForSingleObject(_quit, (_, _) => OnUi(form,
            quit ?? (() => Application.Exit())), null, -1, false);
    }

    // Whether a copy of the product is running.
    public static bool IsRunning(ProductInfo product)
    {
        if (!Mutex.TryOpenExisting(MutexName(product), out var mutex))
        {
            return false;
        }

        using (mutex)
        {
            try
            {
                if (!mutex.WaitOne(0))
                {
                    return true;
                }
            }
            catch (AbandonedMutexException)
            {
                // that copy died holding it, so nothing is running
            }

            // Here the probe owns the mutex, abandoned or not; releasing it keeps the probe from
            // looking like a running copy.
            mutex.ReleaseMutex();
            return false;
        }
    }

    // Asks a running copy to close and waits for it to let go.
    public static bool AskToQuit(ProductInfo product, TimeSpan timeout)
    {
        if (!Mutex.TryOpenExisting(MutexName(product), out var mutex))
        {
            return true;                              // nothing is running
        }

        using (mutex)
        {
            Signal(QuitName(product), allowForeground: true);

            bool gone;
            try
            {
                gone = mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                gone = true;
            }

            if (gone)
            {
                mutex.ReleaseMutex();                 // wait claimed it, leave it free to be reclaimed
            }

            return gone;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a repeated Dispose returns before touching disposed handles.
        _disposed = true;

        // Stop the waits before disposing the events they watch.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);

        _show.Dispose();
        _quit.Dispose();

        try
        {
            // Only the thread that claimed the mutex can release it.
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // not held by this thread, nothing left to release
        }

        _mutex.Dispose();
    }

    /// <summary>
    /// Local\ keeps these names per session, so copies running in other sessions are not seen.
    /// </summary>
    private static string MutexName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Running";
    private static string ShowName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Show";
    private static string QuitName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Quit";

    private static void Signal(string name, bool allowForeground)
    {
        if (allowForeground)
        {
            ValnovikNative.AllowSetForegroundWindow(-1);   // let the running copy take the focus
        }

        // If no running copy has created the event, the signal is simply dropped.
        if (EventWaitHandle.TryOpenExisting(name, out var handle))
        {
            using (handle)
            {
                handle.Set();
            }
        }
    }

    // The wait callbacks run on the thread pool, so everything that touches the form goes through the
    // form's thread.
    private static void OnUi(Form form, Action action)
    {
        try
        {
            // BeginInvoke needs a window handle, so requests that arrive before it exists are
            // dropped.
            if (!form.IsDisposed && form.IsHandleCreated)
            {
                form.BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
            // the form disposed the instant it was tested
        }
    }

    // Restore scoped to this product's form, not Windows.
    private static void Restore(Form form)
    {
        if (form.IsDisposed)
        {
            return;
        }

        // A hidden form has to be shown before it can be restored or activated.
        if (!form.Visible)
        {
            form.Show();
        }

        if (form.WindowState == FormWindowState.Minimized || ValnovikNative.IsIconic(form.Handle))
        {
            ValnovikNative.ShowWindow(form.Handle, 9);     // an explicit restore, which is what a second launch is asking for
        }

        form.Activate();
        ValnovikNative.SetForegroundWindow(form.Handle);
    }
}
