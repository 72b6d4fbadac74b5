using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs a program's message loop on a thread of its own (under Xvfb), and acts on its windows as a
/// user would: finds them, clicks their buttons and reads their controls.
/// </summary>
sealed class UiThread
{
    readonly Thread thread;

    public UiThread(Action messageLoop)
    {
        thread = new Thread(() => messageLoop());
        thread.SetApartmentState(ApartmentState.STA);
        using (ExecutionContext.SuppressFlow())
            thread.Start();
    }

    public static T Get<T>(object owner, string field)
    {
        return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    /// <summary>The first visible window that fits, once it is there.</summary>
    public Form WaitForForm(Func<Form, bool> fits)
    {
        for (int i = 0; i < 300; i++)
        {
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && f.Visible && fits(f));
            if (form != null)
                return form;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no such window");
    }

    public T Read<T>(Control control, Func<T> read)
    {
        return (T)control.Invoke(read);
    }

    /// <summary>Clicks the button without waiting for what the click sets off.</summary>
    public void Click(Button button)
    {
        using (ExecutionContext.SuppressFlow())
            button.BeginInvoke(new Action(button.PerformClick));
    }

    /// <summary>Clicks the message box button whose text, less its access key, is this.</summary>
    public void Answer(Form messageBox, string answer)
    {
        Button button = Read(messageBox, () => messageBox.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer));
        Click(button);
    }

    /// <summary>True when the program's message loop has ended.</summary>
    public bool Ended(int milliseconds)
    {
        return thread.Join(milliseconds);
    }
}
