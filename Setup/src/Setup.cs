using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class Setup
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var confirmed = MessageBox.Show(
            "将为当前 Windows 用户安装拾枝集，并添加开始菜单入口。\r\n\r\n如要更新，请先从系统托盘退出已打开的拾枝集。",
            "拾枝集安装程序",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information) == DialogResult.OK;
        // Cancelling counts as success, exit code 0; only failures return 1.
        if (!confirmed)
        {
            return 0;
        }

        // A fresh GUID folder per run keeps FileMode.CreateNew below from hitting files left by an
        // earlier run.
        var directory = Path.Combine(Path.GetTempPath(), "TwigfolioSetup-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            ExtractPayload(directory);
            Install(directory);
            MessageBox.Show(
                "安装完成。可以从 Windows 开始菜单打开 Twigfolio。",
                "拾枝集安装程序",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(
                "安装未完成。\r\n\r\n" + error.Message,
                "拾枝集安装程序",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            CleanUp(directory);
        }
    }

    private static readonly string[] Payload =
    {
        "Twigfolio.exe",
        "ocr.ps1",
        "README.md",
        "install.ps1"
    };

    private static void ExtractPayload(string directory)
    {
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var file in Payload)
        {
            // Resource names must be "Twigfolio.Setup." plus the exact file name in Payload.
            using (var input = assembly.GetManifestResourceStream("Twigfolio.Setup." + file))
            {
                if (input == null)
                {
                    throw new InvalidDataException("安装包缺少文件 " + file);
                }
                using (var output = new FileStream(Path.Combine(directory, file), FileMode.CreateNew))
                {
                    input.CopyTo(output);
                }
            }
        }
    }

    private static void Install(string directory)
    {
        var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = powershell,
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File install.ps1",
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using (var process = Process.Start(startInfo))
        {
            // Read stderr to the end before waiting, because a child that fills the redirected
            // pipe would block and WaitForExit would never return.
            var error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(error.Length == 0
                    ? "安装程序退出代码 " + process.ExitCode
                    : error);
            }
        }
    }

    private static void CleanUp(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }
        try
        {
            foreach (var file in Payload)
            {
                // File.Delete ignores missing files, so a partly extracted payload still cleans
                // up.
                File.Delete(Path.Combine(directory, file));
            }
            // This is non-recursive, so it fails if the script left extra files; the exception is
            // swallowed so cleanup never changes the reported result.
            Directory.Delete(directory);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
