using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Main window: picks the game folder and edition, writes the network name, manages the add-on and
/// client updates, and watches a launch through its logs.
/// </summary>
internal sealed class Launcher : Form
{
    internal const string UiFont = "Microsoft YaHei UI";
    /// <summary>
    /// Marker lines searched in the tail of the game log; they must match the game-side output
    /// exactly.
    /// </summary>
    private const string ReadyMarker = "[Defilade Assist] Ready.";
    private const string FailedMarker = "[Defilade Assist] Script could not be loaded.";
    private const string ChineseMarker = "[Defilade zh-CN] Loaded";
    private const string HudMarker = "[Defilade zh-CN] Combat HUD loaded.";
    private const string AuthorPage = "https://space.example/author-page";
    /// <summary>
    /// Environment variables carried to a handed-off launcher: log folder, game folder and edition.
    /// </summary>
    private const string OriginDirectory = "DEFILADE_ASSIST_ORIGIN";
    private const string SelectedGame = "DEFILADE_ASSIST_GAME";
    private const string EnglishVersion = "DEFILADE_ASSIST_ENGLISH";

    /// <summary>
    /// Idle → Switching (files prepared) → Starting (Steam asked, log watched) → Ready. Failed
    /// holds an error until the user changes something.
    /// </summary>
    private enum LaunchState
    {
        Idle,
        Switching,
        Starting,
        Ready,
        Failed
    }

    // 玩家名字输入：1–24 位英文字母或数字。
    private void InitPlayerNameState()
    {
        playerName = new PlayerName();
        if (playerNameBox != null)
        {
            playerNameBox.Text = playerName.Value;
        }
    }

    private void ValidatePlayerNameInput(object sender, EventArgs args)
    {
        RefreshPlayerNameHint();
    }

    private void SavePlayerNameFromInput(object sender, EventArgs args)
    {
        if (playerName == null)
        {
            return;
        }
        // Invalid or empty input is never stored; only the hint changes.
        string typed = PlayerName.Normalize(playerNameBox.Text);
        if (typed.Length == 0 || !PlayerName.IsValid(typed))
        {
            RefreshPlayerNameHint();
            return;
        }
        // An unchanged name still rewrites the config when nothing is pending and the game is not
        // running. While the game runs, nothing is queued for an unchanged name.
        if (typed == playerName.Value)
        {
            if (!playerNameDirty && !installer.GameIsRunning())
            {
                playerNameDirty = true;
                SyncPlayerNameConfigIfIdle();
            }
            RefreshPlayerNameHint();
            return;
        }
        string error;
        if (!playerName.TrySet(typed, out error))
        {
            SetPlayerNameMessage(error, ErrorColor);
            return;
        }
        playerNameDirty = true;
        SyncPlayerNameConfigIfIdle();
        RefreshPlayerNameHint();
    }

    // 启动前：确保输入框内容已保存并写入联机 ID。
    private bool EnsurePlayerNameReady()
    {
        string typed = PlayerName.Normalize(playerNameBox.Text);
        if (!PlayerName.IsValid(typed))
        {
            MessageBox.Show(this,
                "请先填写玩家名字（1–24 位英文字母或数字）。\r\n\r\n" +
                "启动器会在每次启动游戏前把它写入联机 ID 配置，进入游戏后显示为你的名字。",
                "需要玩家名字", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            playerNameBox.Focus();
            playerNameBox.SelectAll();
            return false;
        }

        if (playerName == null)
        {
            return false;
        }
        string saveError;
        if (typed != playerName.Value && !playerName.TrySet(typed, out saveError))
        {
            MessageBox.Show(this, saveError, "无法保存玩家名字", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // 游戏运行中无法写入，留到退出后再写。
        if (installer.GameIsRunning())
        {
            playerNameDirty = true;
            RefreshPlayerNameHint();
            return true;
        }

        // Cleared before writing, so a failed write is reported once in a dialog and not retried
        // by the timer.
        playerNameDirty = false;
        WritePlayerNameConfig(true);
        RefreshPlayerNameHint();
        return true;
    }

    private void WritePlayerNameConfig(bool reportFailure)
    {
        if (playerName == null)
        {
            return;
        }
        string error;
        if (playerName.WriteLanConfig(out error))
        {
            return;
        }
        if (reportFailure)
        {
            MessageBox.Show(this, error, "联机 ID 未写入",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            SetPlayerNameMessage(error, ErrorColor);
        }
    }

    // 游戏退出后写入待同步的玩家名字。
    private void SyncPlayerNameConfigIfIdle()
    {
        if (playerName == null || installer == null || !playerNameDirty)
        {
            return;
        }
        if (installer.GameIsRunning())
        {
            return;
        }
        // Cleared before writing, so a failing write shows in the hint once instead of being
        // retried on every 700 ms tick.
        playerNameDirty = false;
        WritePlayerNameConfig(false);
        RefreshPlayerNameHint();
    }

    private void PromptPlayerNameIfMissing()
    {
        if (IsDisposed || playerName == null)
        {
            return;
        }
        if (PlayerName.IsValid(playerName.Value))
        {
            RefreshPlayerNameHint();
            return;
        }
        string chosen = PlayerNamePrompt.Ask(this, playerNameBox.Text);
        if (string.IsNullOrEmpty(chosen))
        {
            SetPlayerNameMessage("未填写玩家名字：启动游戏前会再次要求填写。", ErrorColor);
            return;
        }
        playerNameBox.Text = chosen;
        string error;
        if (playerName.TrySet(chosen, out error))
        {
            playerNameDirty = true;
            SyncPlayerNameConfigIfIdle();
        }
        else
        {
            SetPlayerNameMessage(error, ErrorColor);
            return;
        }
        RefreshPlayerNameHint();
    }

    private void RefreshPlayerNameHint()
    {
        if (playerNameHint == null || playerName == null)
        {
            return;
        }
        string typed = PlayerName.Normalize(playerNameBox.Text);
        if (typed.Length == 0)
        {
            SetPlayerNameMessage("首次使用请填写玩家名字（1–24 位英文字母或数字）。", ErrorColor);
            return;
        }
        if (!PlayerName.IsValid(typed))
        {
            SetPlayerNameMessage("玩家名字需为 1–24 位英文字母或数字。", ErrorColor);
            return;
        }
        string running = "";
        // The pending note is shown whenever a write is queued, or when the saved name is in use
        // by a running game.
        if (playerNameDirty || (typed == playerName.Value && installer != null && installer.GameIsRunning()))
        {
            running = " · 游戏运行中，重启游戏后生效";
        }
        SetPlayerNameMessage("联机 ID：" + typed + running, ReadyColor);
    }

    private void SetPlayerNameMessage(string message, Color color)
    {
        if (playerNameHint == null)
        {
            return;
        }
        playerNameHint.Text = message;
        playerNameHint.ForeColor = color;
    }

    // ===== 叛军资源附加组件（Defilade-REB）=====
    private void InitRebels()
    {
        rebels = new RebelResources(activeSupport.Root);
        rebels.GameDirectory = installer.GameDirectory;
    }

    private void SetRebelsMessage(string message, int seconds)
    {
        rebelsMessage = message;
        rebelsMessageUntil = DateTime.UtcNow.AddSeconds(seconds);
    }

    private void ClearRebelsMessage()
    {
        rebelsMessage = null;
        rebelsMessageUntil = DateTime.MinValue;
    }

    private void RefreshResourceStatus()
    {
        if (rebels == null || IsDisposed)
        {
            return;
        }
        string game = installer.GameDirectory;
        rebels.GameDirectory = game;
        RebelResources.Status status = rebels.Inspect();
        bool gameOk = PortableInstall.IsGameDirectory(game);
        bool haveManifest = rebelsCheck != null && rebelsCheck.Manifest != null;
        // An update is offered only for an add-on installed by the launcher whose manifest version
        // is greater.
        bool updateAvailable = haveManifest &&
                               status.State == RebelResources.State.Installed &&
                               CompareVersions(rebelsCheck.Manifest.version, status.Version) > 0;
        // Changing the add-on files requires every other operation that touches the game folder to
        // be idle and the game not running.
        bool rebelsIdle = !rebelsBusy && !updating && !installing &&
                          state != LaunchState.Switching &&
                          state != LaunchState.Starting &&
                          !watching && !status.GameRunning;

        string statusText;
        Color statusColor = Secondary;
        // A timed message overrides the computed status until it expires. UTC keeps the expiry
        // unaffected by clock-zone changes.
        if (rebelsMessage != null && DateTime.UtcNow < rebelsMessageUntil)
        {
            statusText = rebelsMessage;
            statusColor = rebelsBusy ? Accent : Secondary;
        }
        else if (rebelsBusy)
        {
            statusText = "正在处理叛军资源…";
            statusColor = Accent;
        }
        else if (!gameOk)
        {
            statusText = "未找到游戏目录，暂不可安装";
        }
        else if (status.State == RebelResources.State.NotInstalled)
        {
            if (haveManifest && !rebelsCheckFailed)
            {
                statusText = "未安装 · 可下载 V" + rebelsCheck.Manifest.version +
                             "（" + Megabytes(rebelsCheck.Manifest.totalSize) + "）";
            }
            else if (rebelsCheckFailed)
            {
                statusText = "未安装 · 暂时无法检查更新（不影响普通启动）";
            }
            else
            {
                statusText = "未安装 · 可选，不影响普通启动";
            }
        }
        else if (status.State == RebelResources.State.Unmanaged)
        {
            statusText = "检测到非启动器安装的 Defilade-REB 目录 · 可覆盖安装（原目录会备份）";
            statusColor = Accent;
        }
        else if (status.State == RebelResources.State.Installed)
        {
            if (updateAvailable)
            {
                statusText = "已安装 V" + status.Version + " · 有新版本 V" + rebelsCheck.Manifest.version;
                statusColor = Accent;
            }
            else
            {
                statusText = "已安装 V" + status.Version;
                if (rebelsVerifiedVersion == status.Version)
                {
                    statusText += " · 校验通过";
                }
                if (status.GameRunning)
                {
                    statusText += " · 游戏运行中";
                }
                if (rebelsCheckFailed && !haveManifest)
                {
                    statusText += " · 暂时无法检查更新";
                }
                statusColor = ReadyColor;
            }
        }
        else
        {
            statusText = "文件异常（" + status.Detail + "）· 可点修复";
            statusColor = ErrorColor;
        }
        // This runs on every timer tick, so properties are assigned only when they change.
        if (resourceStatus.Text != statusText)
        {
            resourceStatus.Text = statusText;
        }
        if (resourceStatus.ForeColor != statusColor)
        {
            resourceStatus.ForeColor = statusColor;
        }

        string primary;
        bool primaryEnabled;
        if (status.State == RebelResources.State.NotInstalled)
        {
            primary = haveManifest ? "下载并安装" : "检查资源更新";
            // Without a manifest the primary button only runs a check, which stays allowed while a
            // game runs; InstallRebels falls back to CheckRebelsCore in that case.
            primaryEnabled = haveManifest ? (rebelsIdle && gameOk) : (!rebelsBusy && !updating);
        }
        else if (status.State == RebelResources.State.Unmanaged)
        {
            primary = haveManifest ? "覆盖安装" : "检查资源更新";
            primaryEnabled = haveManifest ? (rebelsIdle && gameOk) : (!rebelsBusy && !updating);
        }
        else if (status.State == RebelResources.State.Installed)
        {
            if (updateAvailable)
            {
                primary = "更新资源";
                primaryEnabled = rebelsIdle && gameOk;
            }
            else
            {
                primary = "检查资源更新";
                primaryEnabled = !rebelsBusy && !updating;
            }
        }
        else
        {
            primary = haveManifest ? "修复资源" : "检查资源更新";
            primaryEnabled = haveManifest ? (rebelsIdle && gameOk) : (!rebelsBusy && !updating);
        }
        if (rebelsInstallButton.Text != primary)
        {
            rebelsInstallButton.Text = primary;
        }
        if (rebelsInstallButton.Enabled != primaryEnabled)
        {
            rebelsInstallButton.Enabled = primaryEnabled;
        }

        // A folder the launcher did not install (Unmanaged) cannot be removed from here, only
        // overwritten.
        bool removeEnabled = rebelsIdle && gameOk &&
                             (status.State == RebelResources.State.Installed ||
                              status.State == RebelResources.State.Damaged);
        if (rebelsRemoveButton.Enabled != removeEnabled)
        {
            rebelsRemoveButton.Enabled = removeEnabled;
        }
    }

    private async void CheckRebels(object sender, EventArgs args)
    {
        await CheckRebelsCore();
    }

    private async void CheckRebelsStartup()
    {
        await CheckRebelsCore();
    }

    private async Task CheckRebelsCore()
    {
        // rebelsBusy also blocks a check while an install or uninstall is running; both paths
        // share the flag.
        if (rebels == null || rebelsBusy || IsDisposed)
        {
            return;
        }
        rebelsBusy = true;
        SetRebelsMessage("正在检查叛军资源版本…", 60);
        RefreshResourceStatus();
        try
        {
            // The check runs off the UI thread. After each await the form may have closed, so
            // IsDisposed is tested before touching controls.
            RebelResources.CheckResult result = await Task.Run(delegate { return rebels.Check(null); });
            if (IsDisposed)
            {
                return;
            }
            rebelsCheck = result;
            rebelsCheckFailed = false;
            ClearRebelsMessage();
            RefreshResourceStatus();

            // Verification runs only after a successful check. A failed one leaves the previously
            // verified version as it was.
            RebelResources.Status verified = await Task.Run(delegate { return rebels.Verify(); });
            if (!IsDisposed && verified.State == RebelResources.State.Installed && verified.Verified)
            {
                rebelsVerifiedVersion = verified.Version;
            }
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                rebelsCheckFailed = true;
                ClearRebelsMessage();
                // An earlier check result stays usable after a later failure, so the temporary
                // message only appears when there is no manifest at all.
                if (rebelsCheck == null)
                {
                    SetRebelsMessage("暂时无法检查叛军资源更新（不影响普通启动）", 12);
                }
            }
        }
        finally
        {
            rebelsBusy = false;
            if (!IsDisposed)
            {
                RefreshResourceStatus();
            }
        }
    }

    private async void InstallRebels(object sender, EventArgs args)
    {
        if (rebels == null || rebelsBusy)
        {
            return;
        }
        // Without a manifest there is nothing to install yet, so the click fetches one instead.
        if (rebelsCheck == null || rebelsCheck.Manifest == null)
        {
            await CheckRebelsCore();
            return;
        }
        if (!PortableInstall.IsGameDirectory(installer.GameDirectory))
        {
            SetRebelsMessage("未找到游戏目录，无法安装叛军资源。", 20);
            RefreshResourceStatus();
            return;
        }

        RebelResources.Manifest manifest = rebelsCheck.Manifest;
        // The state read at click time decides whether the prompt says update, repair, takeover or
        // fresh install.
        RebelResources.Status current = rebels.Inspect();
        bool isUpdate = current.State == RebelResources.State.Installed;
        bool isRepair = current.State == RebelResources.State.Damaged;
        bool isTakeover = current.State == RebelResources.State.Unmanaged;
        string build = rebels.DetectGameBuild();
        bool supported = RebelResources.BuildIsSupported(manifest, build);

        StringBuilder text = new StringBuilder();
        text.Append(isUpdate ? "将把叛军资源更新到 V" :
                    (isRepair ? "将修复叛军资源 V" :
                    (isTakeover ? "将覆盖安装叛军资源 V" : "将下载并安装叛军资源 V")));
        text.Append(manifest.version).Append("（约 ").Append(Megabytes(manifest.totalSize)).Append("）。\n\n");
        text.Append("安装目录：").Append(Path.Combine(installer.GameDirectory, RebelResources.AddonDirectory)).Append("\n");
        if (isTakeover)
        {
            text.Append("该目录不是启动器安装的；覆盖前会备份整个目录，卸载时可恢复原状。\n");
        }
        if (build.Length > 0)
        {
            text.Append("当前游戏构建：").Append(build)
                .Append(supported ? "（已适配）\n" : "（未适配，资源可能无法加载）\n");
        }
        else
        {
            text.Append("未能识别当前游戏构建：未适配的版本可能无法加载叛军资源。\n");
        }
        text.Append("\n三个资源包会逐个校验 SHA-256；安装失败会自动回滚，不影响普通启动。是否继续？");

        DialogResult ok = MessageBox.Show(this, text.ToString(), "叛军资源",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        if (ok != DialogResult.Yes)
        {
            return;
        }

        await RunRebelsOperation("正在下载叛军资源 V" + manifest.version + "…", delegate(IProgress<string> report)
        {
            rebels.DownloadAndInstall(rebelsCheck, report.Report);
            return null;
        }, "叛军资源 V" + manifest.version + " 已安装");
    }

    private async void RemoveRebels(object sender, EventArgs args)
    {
        if (rebels == null || rebelsBusy)
        {
            return;
        }
        if (!PortableInstall.IsGameDirectory(installer.GameDirectory))
        {
            SetRebelsMessage("未找到游戏目录，无法卸载叛军资源。", 20);
            RefreshResourceStatus();
            return;
        }
        DialogResult ok = MessageBox.Show(this,
            "将删除游戏目录下的 Defilade-REB（叛军资源包与启用标记），" +
            "并恢复安装前已存在的同名目录（如有）。\n\n" +
            "普通启动、汉化和修改器不受影响。是否继续？",
            "卸载叛军资源", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (ok != DialogResult.Yes)
        {
            return;
        }
        await RunRebelsOperation("正在卸载叛军资源…", delegate(IProgress<string> report)
        {
            rebels.Uninstall(report.Report);
            return null;
        }, "叛军资源已卸载");
    }

    private async Task RunRebelsOperation(string start, Func<IProgress<string>, object> work, string done)
    {
        rebelsBusy = true;
        SetRebelsMessage(start, 300);
        RefreshResourceStatus();
        // Created on the UI thread, so reports run there. Progress posts asynchronously and a
        // report can arrive after the operation ends, so late ones are dropped once rebelsBusy is
        // cleared.
        Progress<string> progress = new Progress<string>(delegate(string message)
        {
            if (!rebelsBusy)
            {
                return;
            }
            SetRebelsMessage(message, 300);
            if (!IsDisposed)
            {
                RefreshResourceStatus();
            }
        });
        try
        {
            await Task.Run(delegate { work(progress); });
            if (!IsDisposed)
            {
                // The cache is reset first so that Verify checks the files just written instead of
                // a stale result. A failed verification clears the shown "校验通过".
                rebels.ResetVerificationCache();
                RebelResources.Status verified = rebels.Verify();
                rebelsVerifiedVersion = (verified.State == RebelResources.State.Installed && verified.Verified)
                    ? verified.Version : null;
                SetRebelsMessage(done, 10);
            }
        }
        catch (Exception problem)
        {
            if (!IsDisposed)
            {
                string text = ExplainRebelsError(problem);
                SetRebelsMessage("叛军资源操作失败：" + text, 25);
                MessageBox.Show(this, text, "叛军资源操作失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            rebelsBusy = false;
            if (!IsDisposed)
            {
                RefreshResourceStatus();
            }
        }
    }

    /// <summary>
    /// An empty exception message falls back to the exception type name, so the user never sees a
    /// bare suffix.
    /// </summary>
    private static string ExplainRebelsError(Exception error)
    {
        if (error is UnauthorizedAccessException)
        {
            return "无法写入叛军资源缓存或游戏目录（访问被拒绝）。" +
                   "请检查杀毒软件或 Windows「受控文件夹访问」权限，" +
                   "或改用管理员身份运行启动器。本次失败不影响普通启动。";
        }
        if (error is IOException)
        {
            return "磁盘或文件被占用：" + error.Message + "。本次失败不影响普通启动。";
        }
        string text = error.Message;
        if (string.IsNullOrWhiteSpace(text))
        {
            text = error.GetType().Name;
        }
        return text + "。本次失败不影响普通启动。";
    }

    /// <summary>
    /// Parses as Version when both sides allow it, so "1.10" ranks above "1.9". Otherwise falls
    /// back to ordinal text order, where "1.10" would sort first; null counts as empty.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        Version a;
        Version b;
        if (Version.TryParse(left, out a) && Version.TryParse(right, out b))
        {
            return a.CompareTo(b);
        }
        return string.CompareOrdinal(left ?? "", right ?? "");
    }

    private static string Megabytes(long bytes)
    {
        // Binary megabytes with one decimal, e.g. 52428800 bytes gives "50.0 MB". The decimal
        // separator follows the current culture.
        return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
    }

    private static readonly Color Background = Color.FromArgb(19, 24, 28);
    private static readonly Color Surface = Color.FromArgb(27, 34, 39);
    private static readonly Color Input = Color.FromArgb(19, 25, 29);
    private static readonly Color Outline = Color.FromArgb(60, 71, 76);
    private static readonly Color Foreground = Color.FromArgb(234, 237, 231);
    private static readonly Color Secondary = Color.FromArgb(174, 185, 189);
    private static readonly Color Accent = Color.FromArgb(220, 195, 142);
    private static readonly Color ReadyColor = Color.FromArgb(169, 209, 179);
    private static readonly Color ErrorColor = Color.FromArgb(255, 177, 157);
    private static readonly Color Highlight = Color.FromArgb(53, 52, 45);
    private static readonly Color DisabledText = Color.FromArgb(146, 158, 161);
    private static readonly Color DisabledSelection = Color.FromArgb(117, 104, 77);

    private readonly TextBox gamePath = new TextBox();
    private readonly Button browseButton = new ActionButton();
    private readonly Panel versionButtons = new Panel();
    private readonly RadioButton chineseEdition = new VersionButton();
    private readonly RadioButton englishEdition = new VersionButton();
    private readonly Panel statusIndicator = new Panel();
    private readonly Label statusTitle = new Label();
    private readonly Label statusDetail = new Label();
    private readonly Button startButton = new ActionButton();
    private readonly Button logButton = new ActionButton();
    private readonly Button updateButton = new ActionButton();
    private readonly Label updateStatus = new Label();
    private readonly Label resourceStatus = new Label();
    private readonly Button rebelsInstallButton = new ActionButton();
    private readonly Button rebelsRemoveButton = new ActionButton();

    // 玩家名字
    private readonly TextBox playerNameBox = new TextBox();
    private readonly Label playerNameHint = new Label();
    private PlayerName playerName;
    // 名字已改但游戏运行中无法写入，待退出后同步
    private bool playerNameDirty;

    // ===== 叛军资源附加组件状态 =====
    private RebelResources rebels;
    private RebelResources.CheckResult rebelsCheck;
    private bool rebelsBusy;
    private bool rebelsCheckFailed;
    private string rebelsMessage;
    private DateTime rebelsMessageUntil;
    private string rebelsVerifiedVersion;

    private readonly SupportUpdate updater;
    private readonly SupportUpdate.Active activeSupport;
    private readonly PortableInstall installer;
    private readonly Timer timer;
    private LaunchState state = LaunchState.Idle;
    private DateTime launchTime;
    private bool launchingEnglish;
    private bool installing;
    private bool updating;
    private bool watching;
    private LaunchLog launchLog;
    /// <summary>
    /// Starts from the newest existing report so the log button works before the first launch.
    /// </summary>
    private string lastLogPath = LaunchLog.FindLatest(LogRoot);
    private Process gameProcess;

    public Launcher()
    {
        timer = new Timer();
        updater = new SupportUpdate(AppDomain.CurrentDomain.BaseDirectory);
        activeSupport = new SupportUpdate.Active { Root = AppDomain.CurrentDomain.BaseDirectory, Version = SupportUpdate.BundledVersion };
        installer = new PortableInstall(activeSupport.Root, true);
        // A game folder handed over by a previous launcher is taken only if it still holds the
        // game.
        string selected = Environment.GetEnvironmentVariable(SelectedGame);
        if (PortableInstall.IsGameDirectory(selected))
        {
            installer.GameDirectory = selected;
        }
        InitRebels();
        InitPlayerNameState();
        BuildWindow();
        RefreshPlayerNameHint();
        // Only the exact value "1" preselects the English edition; anything else keeps the Chinese
        // default.
        if (Environment.GetEnvironmentVariable(EnglishVersion) == "1")
        {
            englishEdition.Checked = true;
        }
        // Idle polling interval; launch watching shortens it to 150 ms.
        timer.Interval = 700;
        timer.Tick += (sender, args) => RefreshStatus();
        Shown += (sender, args) =>
        {
            RefreshStatus();
            timer.Start();
            // Both checks run in the background; their failures only update status text and never
            // block launching.
            UpdateSupport(this, EventArgs.Empty);
            CheckRebelsStartup();
            // Deferred until after Shown so the name dialog opens over the visible main window.
            BeginInvoke(new Action(() => PromptPlayerNameIfMissing()));
        };
        FormClosing += (sender, args) =>
        {
            // Only a user close is cancelled during an install or an add-on operation; closes for
            // other reasons, such as Windows shutting down, still go through.
            if (installing || rebelsBusy)
            {
                if (args.CloseReason == CloseReason.UserClosing)
                {
                    args.Cancel = true;
                }
            }
        };
        FormClosed += (sender, args) =>
        {
            if (watching)
            {
                launchLog.Write("启动器窗口已关闭，游戏仍可继续写入原始日志。");
            }
            // Only the process handle is released; the game itself keeps running.
            StopWatching();
            timer.Dispose();
        };
    }

    /// <summary>
    /// Resolved once. If the variable is missing or names a folder that no longer exists, the
    /// launcher's own folder is used.
    /// </summary>
    private static readonly string LogRoot = ResolveLogRoot();

    private static string ResolveLogRoot()
    {
        string origin = Environment.GetEnvironmentVariable(OriginDirectory);
        return Directory.Exists(origin) ? origin : AppDomain.CurrentDomain.BaseDirectory;
    }

    private async void UpdateSupport(object sender, EventArgs args)
    {
        // A client update must not replace files while an edition is being prepared or a game is
        // starting.
        if (updating || state == LaunchState.Switching || state == LaunchState.Starting)
        {
            return;
        }
        updating = true;
        RefreshStatus();
        // Reports arriving after the update finished are ignored so they do not overwrite the
        // final message.
        IProgress<string> report = new Progress<string>(delegate(string message)
        {
            if (updating && !IsDisposed)
            {
                updateStatus.Text = message;
            }
        });

        try
        {
            SupportUpdate.Active next = await Task.Run(delegate { return updater.Download(activeSupport.Version, report.Report); });
            if (IsDisposed)
            {
                return;
            }
            // A null result means no newer release is available.
            if (next == null)
            {
                updateStatus.Text = "客户端 V" + activeSupport.Version + " 已是最新版本。";
                return;
            }
            // A newer release is opened, and this window closed, only when no game launch is being
            // watched and no install or add-on operation holds the window open; otherwise it waits
            // until the launcher is reopened.
            if (!watching && !installing && !rebelsBusy && TryOpenRelease(next, installer.GameDirectory, englishEdition.Checked))
            {
                Close();
                return;
            }
            updateStatus.Text = "客户端 V" + next.Version + " 已下载，重新打开启动器后应用。";
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                updateStatus.Text = "暂时无法更新，仍可使用客户端 V" + activeSupport.Version + "。";
            }
        }
        finally
        {
            updating = false;
            if (!IsDisposed)
            {
                RefreshStatus();
            }
        }
    }

    private static bool TryOpenRelease(SupportUpdate.Active release, string game, bool english)
    {
        ProcessStartInfo start = new ProcessStartInfo(release.Executable);
        start.WorkingDirectory = release.Root;
        // UseShellExecute must be false for the EnvironmentVariables entries below to reach the
        // child; .NET refuses to start a process that sets them with shell execute. The handed-off
        // launcher reads them back in its constructor and in ResolveLogRoot.
        start.UseShellExecute = false;
        // Keeps logs in the first launcher's folder even when a newer release runs from another
        // root, so the log button still finds earlier reports.
        start.EnvironmentVariables[OriginDirectory] = LogRoot;
        start.EnvironmentVariables[SelectedGame] = game ?? "";
        start.EnvironmentVariables[EnglishVersion] = english ? "1" : "0";
        try
        {
            // Disposing the Process only drops this side's handle; the started launcher keeps
            // running. A null result counts as failure so the caller does not close.
            using (Process process = Process.Start(start))
            {
                return process != null;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private void OpenAuthorPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo(AuthorPage) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, AuthorPage, "example-author · B 站主页");
        }
    }

    private void BrowseGame(object sender, EventArgs args)
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择 Steam 中的 Defilade Demo 安装目录";
            dialog.ShowNewFolderButton = false;
            if (PortableInstall.IsGameDirectory(installer.GameDirectory))
            {
                dialog.SelectedPath = installer.GameDirectory;
            }
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            if (!PortableInstall.IsGameDirectory(dialog.SelectedPath))
            {
                MessageBox.Show(this, "所选目录里找不到 Defilade.exe。", "请选择游戏目录",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            installer.GameDirectory = dialog.SelectedPath;
            if (rebels != null)
            {
                rebels.GameDirectory = dialog.SelectedPath;
                rebels.ResetVerificationCache();
                rebelsVerifiedVersion = null;
            }
            // A new folder clears any failure and drops the verification result, which belonged to
            // the old folder.
            state = LaunchState.Idle;
            RefreshStatus();
        }
    }

    private async void LaunchGame(object sender, EventArgs args)
    {
        if (!EnsurePlayerNameReady())
        {
            return;
        }

        launchingEnglish = englishEdition.Checked;
        // Validate returns null when the edition can start. With an error, or with the game
        // already running, RefreshStatus shows the reason instead of launching.
        if (installer.GameIsRunning() ||
            installer.Validate(launchingEnglish, out bool ignoredUnverified) != null)
        {
            state = LaunchState.Idle;
            RefreshStatus();
            return;
        }
        try
        {
            // Cleared first so that, if the LaunchLog constructor throws, the catch below does not
            // write into the previous launch's log.
            launchLog = null;
            launchLog = new LaunchLog(LogRoot);
            lastLogPath = launchLog.ReportPath;
            launchLog.Write("选择版本：" + (launchingEnglish ? "英文原版" : "简体中文和单人修改器"));
            // Switching disables edition, folder and update controls while files are prepared off
            // the UI thread.
            state = LaunchState.Switching;
            RefreshStatus();
            PortableInstall.LaunchPlan plan = await Task.Run(delegate { return installer.PrepareEdition(launchingEnglish); });
            if (IsDisposed)
            {
                return;
            }
            launchLog.Write("原版资源：" + plan.PackPath + "（" + plan.PackSize + " 字节）");
            if (plan.AlreadyInstalled)
            {
                launchLog.Write("已识别到当前补丁 · 构建 " + plan.Patch.Id);
            }
            else if (!plan.English)
            {
                launchLog.Write("SHA-256 " + plan.PackHash +
                    " · 补丁构建 " + plan.Patch.Id + (plan.Unverified ? " · 兼容试用" : " · 已验证"));
            }

            if (plan.Unverified)
            {
                DialogResult answer = MessageBox.Show(this,
                    "当前 Steam 版本尚未适配。继续将使用补丁包中最新的已验证构建（" +
                    plan.Patch.Id + "）试运行。\n\n" +
                    "如果启动失败，可切换到「英文原版」。是否继续？",
                    "版本尚未适配", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes)
                {
                    launchLog.Write("取消未适配版本的试运行。");
                    state = LaunchState.Idle;
                    RefreshStatus();
                    return;
                }
            }
            // While installing is set, the user cannot close the window mid-apply; finally clears
            // it even when ApplyEdition throws.
            installing = true;
            try
            {
                await Task.Run(delegate { installer.ApplyEdition(plan, plan.Unverified); });
            }
            finally
            {
                installing = false;
            }
            if (IsDisposed)
            {
                return;
            }

            launchTime = DateTime.UtcNow;
            launchLog.Write(plan.AlreadyInstalled
                ? "沿用已安装的补丁，正在请求 Steam 启动游戏。"
                : "已应用所选版本，正在请求 Steam 启动游戏。");
            // 新名字随本次启动生效
            WritePlayerNameConfig(false);
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = installer.SteamPath;
            // The game log path is passed in so RefreshStatus can tail it for the load markers.
            // The trailing switch is added only for the patched edition.
            start.Arguments = "-applaunch " + PortableInstall.SteamAppId + " --log-file \"" + launchLog.GamePath + "\"" +
                              (launchingEnglish ? "" : " -- --defilade-assist");
            start.WorkingDirectory = installer.GameDirectory;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            // The returned Steam process is only checked for null and then released; the game
            // process itself is found later by TrackGameProcess.
            Process steam = Process.Start(start);
            try
            {
                if (steam == null)
                {
                    throw new InvalidOperationException("Steam 未返回启动进程。");
                }
            }
            finally
            {
                if (steam != null)
                {
                    steam.Dispose();
                }
            }
            // While waiting for the game process to appear, the status is polled every 150 ms.
            watching = true;
            timer.Interval = 150;
            state = LaunchState.Starting;
            RefreshStatus();
        }
        catch (Exception problem)
        {
            if (!IsDisposed)
            {
                if (launchLog != null)
                {
                    launchLog.Write(problem.ToString());
                }
                Fail("无法启动所选版本", problem.Message);
                RefreshStatus();
            }
        }
    }

    private void RefreshStatus()
    {
        // Every tick also refreshes the add-on panel and flushes a queued name once the game has
        // exited.
        RefreshResourceStatus();
        SyncPlayerNameConfigIfIdle();

        bool english = englishEdition.Checked;
        string folder = installer.GameDirectory ?? "尚未找到游戏目录";
        if (gamePath.Text != folder)
        {
            gamePath.Text = folder;
        }
        startButton.Text = english ? "启动英文原版" : "安装并启动简体中文版";
        logButton.Enabled = File.Exists(lastLogPath);
        updateButton.Enabled = !updating && state != LaunchState.Switching && state != LaunchState.Starting;

        // While updating, the edition, folder and start controls stay disabled and the status text
        // is left as it is.
        if (updating)
        {
            versionButtons.Enabled = false;
            browseButton.Enabled = false;
            startButton.Enabled = false;
            return;
        }
        if (state == LaunchState.Switching)
        {
            versionButtons.Enabled = false;
            browseButton.Enabled = false;
            startButton.Enabled = false;
            SetStatus("准备所选版本", "正在识别游戏资源或应用补丁。", Accent);
            return;
        }
        if (watching)
        {
            TrackGameProcess();
        }

        // A game started outside this launcher also counts as running, so editions cannot be
        // switched under it.
        bool running = gameProcess != null || installer.GameIsRunning();
        versionButtons.Enabled = !running && state != LaunchState.Starting;
        browseButton.Enabled = versionButtons.Enabled;
        if (state == LaunchState.Starting)
        {
            startButton.Enabled = false;
            string tail = launchLog.ReadGameTail();
            // The English edition is ready on its single boot line. The Chinese edition needs all
            // three markers: the trainer, the translation and the combat HUD.
            bool ready = launchingEnglish ? tail.Contains("[boot] tester menu up") :
                (tail.Contains(ReadyMarker) && tail.Contains(ChineseMarker) && tail.Contains(HudMarker));
            if (running && ready)
            {
                state = LaunchState.Ready;
                launchLog.Write("所选版本已加载。");
                if (launchingEnglish)
                {
                    SetStatus("英文原版已加载", "已从 Steam 启动英文原版。", ReadyColor);
                }
                else
                {
                    SetStatus("汉化和修改器已加载", "主菜单可按 F8 选择自定义遭遇战。关卡内按 F8 打开修改器。", ReadyColor);
                }
            }
            else if (!running && DateTime.UtcNow - launchTime >= TimeSpan.FromSeconds(5) && launchLog.GameLogIsQuiet())
            {
                FinishGame(null);
            }
            else
            {
                // Failure markers are only trusted while the game process is alive and only for
                // the patched edition; the English edition never prints them.
                if (running && !launchingEnglish &&
                    (tail.Contains(FailedMarker) || tail.Contains("[Defilade Assist] Script is missing.") ||
                     tail.Contains("[Defilade zh-CN] Combat HUD could not load.") ||
                     tail.Contains("[zh-CN] Failed to load the original game resources.")))
                {
                    Fail("游戏已启动，汉化或修改器加载失败", "可打开日志查看错误。请退出游戏后再重试。");
                }
                else if (DateTime.UtcNow - launchTime >= TimeSpan.FromSeconds(100))
                {
                    Fail("等待加载超时", "已保存日志。可检查 Steam 是否正在更新游戏，或是否显示了启动提示。");
                    launchLog.RecordGameTail();
                    if (!running)
                    {
                        StopWatching();
                    }
                }
                else
                {
                    SetStatus(running ? "正在加载所选版本" : "等待 Steam 启动游戏",
                        "\u52a0\u8f7d\u5b8c\u6210\u540e\uff0c\u8fd9\u91cc\u4f1a\u663e\u793a\u4fee\u6539\u5668\u72b6\u6001\u3002", Accent);
                    // Returning here keeps the Starting state, so the next tick checks the log
                    // again.
                    return;
                }
            }
        }
        // While the loaded game runs, the ready message stays as it is.
        if (state == LaunchState.Ready && running)
        {
            return;
        }
        // Ready but no longer running means the exit was seen without a tracked process, so there
        // is no exit code to report.
        if (state == LaunchState.Ready)
        {
            FinishGame(null);
        }
        if (running)
        {
            startButton.Enabled = false;
            if (state != LaunchState.Failed)
            {
                SetStatus("Defilade Demo 正在运行", "退出当前游戏后，可在这里切换启动版本。", Accent);
            }
            return;
        }

        bool unverified;
        string error = installer.Validate(english, out unverified);
        // The button text changes only when the current patch is already in place for a verified
        // build.
        bool patched = !english && error == null && !unverified && installer.HasCurrentPatch();
        if (patched)
        {
            startButton.Text = "启动简体中文版";
        }
        startButton.Enabled = error == null;
        if (error != null)
        {
            SetStatus("暂时无法启动", error, ErrorColor);
            return;
        }
        if (unverified && state != LaunchState.Failed)
        {
            SetStatus("版本尚未适配", "可尝试用最新已验证的补丁启动，也可选择英文原版。", Accent);
            return;
        }
        if (state != LaunchState.Failed)
        {
            string action = english ? "会自动切换到 Steam 英文原版。" : "会自动启用简体中文、战斗 HUD 词条和单人修改器。";
            if (patched)
            {
                SetStatus("已安装当前补丁", "可直接从 Steam 启动简体中文版。", ReadyColor);
            }
            else
            {
                SetStatus("可以启动", action, ReadyColor);
            }
        }
    }

    /// <summary>
    /// Failed keeps the error on screen: later ticks skip their ready and unverified messages until
    /// the folder or edition changes or a new launch starts.
    /// </summary>
    private void Fail(string title, string detail)
    {
        if (launchLog != null)
        {
            launchLog.Write(title + " · " + detail);
        }
        state = LaunchState.Failed;
        SetStatus(title, detail, ErrorColor);
    }

    private void SetStatus(string title, string detail, Color color)
    {
        statusTitle.Text = title;
        statusTitle.ForeColor = color;
        statusIndicator.BackColor = color;
        statusDetail.Text = detail;
    }

    private void TrackGameProcess()
    {
        if (gameProcess == null)
        {
            Process foundProcess = installer.FindGameProcess(false);
            if (foundProcess == null)
            {
                return;
            }
            try
            {
                // Reading Handle opens and holds a process handle. Holding it lets ExitCode be
                // read after the game exits. If the process has already gone or access is denied,
                // the exception is swallowed and the next tick tries again.
                if (foundProcess.Handle != IntPtr.Zero)
                {
                    gameProcess = foundProcess;
                    // Once the game process is held, exit detection no longer needs fast polling,
                    // so the timer drops back from 150 ms to 700 ms.
                    timer.Interval = 700;
                    launchLog.Write("检测到游戏进程 PID " + foundProcess.Id);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            finally
            {
                // The found process is kept only when it was adopted as gameProcess; every other
                // instance is disposed here so polling does not leak handles.
                if (!ReferenceEquals(gameProcess, foundProcess))
                {
                    foundProcess.Dispose();
                }
            }
        }
        if (gameProcess != null && gameProcess.HasExited)
        {
            int? code = null;
            try
            {
                code = gameProcess.ExitCode;
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            FinishGame(code);
        }
    }

    private void FinishGame(int? exitCode)
    {
        bool ready = state == LaunchState.Ready;
        // The same code is shown signed and as unsigned hex, e.g. -1 becomes "-1（0xFFFFFFFF）";
        // without a code the text reads "未取得".
        string codeText = exitCode.HasValue ? exitCode.Value.ToString() + "（0x" + ((uint)exitCode.Value).ToString("X8") + "）" : "未取得";
        launchLog.Write("游戏退出，退出码 " + codeText);
        launchLog.RecordGameTail();
        StopWatching();
        // Only a zero exit after the menu was reached returns to Idle. A nonzero code is an
        // abnormal exit. A missing code counts as a failure whose title depends on whether loading
        // finished.
        if (ready && exitCode == 0)
        {
            state = LaunchState.Idle;
            return;
        }
        if (exitCode.HasValue && exitCode.Value != 0)
        {
            Fail("游戏异常退出", "已保存退出码和可读取的游戏日志。");
            return;
        }
        Fail(ready ? "游戏已退出" : "游戏在加载完成前退出", "已保存本次启动日志。");
    }

    /// <summary>
    /// Safe to call more than once; it also restores the idle polling interval.
    /// </summary>
    private void StopWatching()
    {
        watching = false;
        timer.Interval = 700;
        if (gameProcess != null)
        {
            gameProcess.Dispose();
            gameProcess = null;
        }
    }

    private void OpenLog(object sender, EventArgs args)
    {
        try
        {
            // While a launch is watched, the live game log is opened; otherwise the last launcher
            // report is opened.
            string path = watching && File.Exists(launchLog.GamePath) ? launchLog.GamePath : lastLogPath;
            using (Process ignored = Process.Start("notepad.exe", "\"" + path + "\""))
            {
            }
        }
        catch (Exception problem)
        {
            MessageBox.Show(this, problem.Message, "无法打开日志", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BuildWindow()
    {
        SuspendLayout();
        Text = "Defilade Assist";
        // Layout rectangles are in 96-DPI pixels and scaled by the system DPI.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(UiFont, 10F);
        ClientSize = new Size(688, 622);
        BackColor = Background;
        ForeColor = Foreground;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;

        Panel accent = new Panel { BackColor = Accent, Bounds = new Rectangle(28, 28, 3, 49) };
        Controls.Add(accent);
        Label title = new Label
        {
            Text = "Defilade Assist",
            Bounds = new Rectangle(43, 19, 400, 46),
            Font = new Font("Segoe UI Semibold", 26F),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Label subtitle = new Label { Text = "游戏启动器" };
        StyleLabel(subtitle, new Rectangle(46, 65, 250, 19), 9F, Secondary);
        Label credit = new Label { Text = "界面作者  example-designer" };
        StyleLabel(credit, new Rectangle(484, 49, 176, 22), 10F, Accent);
        credit.TextAlign = ContentAlignment.MiddleRight;
        Controls.AddRange(new Control[] { title, subtitle, credit });
        Controls.Add(new Panel { BackColor = Outline, Bounds = new Rectangle(28, 99, 632, 1) });

        BuildSettings();
        BuildResources();
        BuildLaunchActions();
        BuildFooter();

        // Enter anywhere in the window triggers the start button.
        AcceptButton = startButton;
        ResumeLayout(true);
    }

    private void BuildSettings()
    {
        Panel panel = new Panel { BackColor = Surface, Bounds = new Rectangle(28, 115, 632, 205), TabIndex = 0 };
        Label gameLabel = new Label { Text = "游戏目录" };
        StyleLabel(gameLabel, new Rectangle(18, 20, 94, 36), 10F, Foreground);
        Label versionLabel = new Label { Text = "启动版本" };
        StyleLabel(versionLabel, new Rectangle(18, 86, 94, 37), 10F, Foreground);
        Label playerLabel = new Label { Text = "玩家名字" };
        StyleLabel(playerLabel, new Rectangle(18, 142, 94, 36), 10F, Foreground);
        panel.Controls.AddRange(new Control[] { gameLabel, versionLabel, playerLabel });
        panel.Controls.Add(new Panel { BackColor = Outline, Bounds = new Rectangle(18, 72, 596, 1) });
        panel.Controls.Add(new Panel { BackColor = Outline, Bounds = new Rectangle(18, 130, 596, 1) });

        Panel gameBox = new Panel { BackColor = Input, Bounds = new Rectangle(117, 20, 396, 36), TabIndex = 0 };
        gamePath.AccessibleName = gameLabel.Text;
        gamePath.Bounds = new Rectangle(10, 8, 376, 22);
        gamePath.BorderStyle = BorderStyle.None;
        gamePath.AutoSize = false;
        gamePath.ReadOnly = true;
        gamePath.BackColor = Input;
        gamePath.ForeColor = Foreground;
        gamePath.Font = new Font(UiFont, 9.5F);
        gameBox.Controls.Add(gamePath);
        panel.Controls.Add(gameBox);
        StyleButton(browseButton, "浏览…", new Rectangle(524, 20, 90, 36), false);
        browseButton.TabIndex = 1;
        browseButton.Click += BrowseGame;
        panel.Controls.Add(browseButton);
        versionButtons.AccessibleName = versionLabel.Text;
        versionButtons.AccessibleRole = AccessibleRole.Grouping;
        versionButtons.Bounds = new Rectangle(117, 86, 497, 37);
        versionButtons.TabIndex = 2;
        StyleVersion(chineseEdition, "简体中文 + 单人修改器", new Rectangle(0, 0, 252, 37));
        StyleVersion(englishEdition, "英文原版", new Rectangle(261, 0, 236, 37));
        versionButtons.Controls.AddRange(new Control[] { chineseEdition, englishEdition });
        chineseEdition.Checked = true;
        // Changing edition clears a failed state so the new choice is validated afresh.
        englishEdition.CheckedChanged += delegate
        {
            state = LaunchState.Idle;
            UpdateVersionAppearance();
            RefreshStatus();
        };
        UpdateVersionAppearance();
        panel.Controls.Add(versionButtons);

        // 玩家名字输入框
        Panel nameBox = new Panel { BackColor = Input, Bounds = new Rectangle(117, 142, 290, 36), TabIndex = 3 };
        playerNameBox.AccessibleName = playerLabel.Text;
        playerNameBox.Bounds = new Rectangle(10, 8, 270, 22);
        playerNameBox.BorderStyle = BorderStyle.None;
        playerNameBox.BackColor = Input;
        playerNameBox.ForeColor = Foreground;
        playerNameBox.Font = new Font(UiFont, 10F);
        // Matches the 24-character upper bound in the name rule, so longer text cannot be typed.
        playerNameBox.MaxLength = 24;
        playerNameBox.TextChanged += ValidatePlayerNameInput;
        // The name is saved when focus leaves the box; typing only refreshes the hint.
        playerNameBox.Leave += SavePlayerNameFromInput;
        nameBox.Controls.Add(playerNameBox);
        panel.Controls.Add(nameBox);
        StyleLabel(playerNameHint, new Rectangle(18, 180, 596, 18), 9F, Secondary);
        panel.Controls.Add(playerNameHint);

        Controls.Add(panel);
    }

    private void BuildResources()
    {
        Panel panel = new Panel { BackColor = Surface, Bounds = new Rectangle(28, 330, 632, 62), TabIndex = 1 };
        Label label = new Label { Text = "叛军资源" };
        StyleLabel(label, new Rectangle(18, 8, 120, 20), 10F, Foreground);
        StyleLabel(resourceStatus, new Rectangle(18, 31, 344, 22), 9F, Secondary);
        resourceStatus.Text = "未安装 · 可选，不影响普通启动";
        StyleButton(rebelsInstallButton, "检查资源更新", new Rectangle(372, 12, 146, 38), false);
        StyleButton(rebelsRemoveButton, "卸载", new Rectangle(526, 12, 88, 38), false);
        rebelsInstallButton.TabIndex = 3;
        rebelsRemoveButton.TabIndex = 4;
        rebelsInstallButton.Click += InstallRebels;
        rebelsRemoveButton.Click += RemoveRebels;
        panel.Controls.AddRange(new Control[] { label, resourceStatus, rebelsInstallButton, rebelsRemoveButton });
        Controls.Add(new Panel { BackColor = Outline, Bounds = new Rectangle(28, 324, 632, 1) });
        Controls.Add(panel);
    }

    private void BuildLaunchActions()
    {
        Panel status = new Panel { BackColor = Color.FromArgb(34, 42, 46), Bounds = new Rectangle(28, 404, 632, 78) };
        statusIndicator.BackColor = Accent;
        statusIndicator.Bounds = new Rectangle(0, 0, 3, 78);
        StyleLabel(statusTitle, new Rectangle(18, 9, 596, 26), 11F, Accent);
        StyleLabel(statusDetail, new Rectangle(18, 37, 596, 36), 9.5F, Secondary);
        statusDetail.TextAlign = ContentAlignment.TopLeft;
        status.Controls.AddRange(new Control[] { statusIndicator, statusTitle, statusDetail });
        Controls.Add(status);

        StyleButton(startButton, "安装并启动简体中文版", new Rectangle(28, 496, 312, 44), true);
        StyleButton(updateButton, "检查客户端更新", new Rectangle(350, 496, 182, 44), false);
        StyleButton(logButton, "查看日志", new Rectangle(542, 496, 118, 44), false);
        startButton.TabIndex = 1;
        updateButton.TabIndex = 2;
        logButton.TabIndex = 5;
        startButton.Click += LaunchGame;
        updateButton.Click += UpdateSupport;
        logButton.Click += OpenLog;
        Controls.AddRange(new Control[] { startButton, updateButton, logButton });
    }

    private void BuildFooter()
    {
        Controls.Add(new Panel { BackColor = Outline, Bounds = new Rectangle(28, 554, 632, 1) });
        StyleLabel(updateStatus, new Rectangle(28, 562, 632, 22), 9F, Secondary);
        updateStatus.Text = "当前客户端 V" + activeSupport.Version;
        Label notice = new Label { Text = "模组免费，源码公开。若付费下载，请联系购买平台或卖家退款并举报。" };
        StyleLabel(notice, new Rectangle(28, 587, 514, 22), 9F, Secondary);
        LinkLabel author = new LinkLabel
        {
            Bounds = new Rectangle(544, 587, 116, 22),
            Text = "原项目 B 站主页",
            TextAlign = ContentAlignment.MiddleRight,
            Font = updateStatus.Font,
            LinkColor = Accent,
            ActiveLinkColor = Foreground,
            VisitedLinkColor = Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            TabIndex = 6
        };
        author.LinkClicked += delegate { OpenAuthorPage(); };
        Controls.AddRange(new Control[] { updateStatus, notice, author });
    }

    private void UpdateVersionAppearance()
    {
        chineseEdition.ForeColor = chineseEdition.Checked ? Accent : Secondary;
        chineseEdition.FlatAppearance.BorderColor = chineseEdition.Checked ? Accent : Outline;
        englishEdition.ForeColor = englishEdition.Checked ? Accent : Secondary;
        englishEdition.FlatAppearance.BorderColor = englishEdition.Checked ? Accent : Outline;
    }

    private static void StyleLabel(Label label, Rectangle bounds, float size, Color color)
    {
        label.Bounds = bounds;
        label.Font = new Font(UiFont, size);
        label.ForeColor = color;
        label.TextAlign = ContentAlignment.MiddleLeft;
        // Off so an '&' in paths or messages is shown as typed instead of becoming an underline.
        label.UseMnemonic = false;
    }

    private static void StyleVersion(RadioButton button, string text, Rectangle bounds)
    {
        button.Appearance = Appearance.Button;
        button.FlatAppearance.CheckedBackColor = Highlight;
        StyleButton(button, text, bounds, false);
        button.TextAlign = ContentAlignment.MiddleCenter;
    }

    private static void StyleButton(ButtonBase button, string text, Rectangle bounds, bool primary)
    {
        button.Text = text;
        button.Bounds = bounds;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = primary ? Accent : Outline;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(234, 212, 167) : Highlight;
        button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(203, 175, 120) : Highlight;
        button.BackColor = primary ? Accent : Input;
        button.ForeColor = primary ? Background : Foreground;
        button.UseVisualStyleBackColor = false;
    }

    private static void DrawDisabledButton(ButtonBase button, Graphics graphics, Color fill, Color border)
    {
        graphics.Clear(fill);
        ControlPaint.DrawBorder(graphics, button.ClientRectangle, border, ButtonBorderStyle.Solid);
        TextRenderer.DrawText(graphics, button.Text, button.Font, button.ClientRectangle,
            DisabledText, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Disabled buttons are drawn by hand so their text stays readable on the dark theme.
    /// </summary>
    private sealed class ActionButton : Button
    {
        protected override void OnPaint(PaintEventArgs args)
        {
            if (Enabled)
            {
                base.OnPaint(args);
                return;
            }
            DrawDisabledButton(this, args.Graphics, Surface, Outline);
        }
    }

    /// <summary>
    /// A disabled edition button still shows which edition is selected, with a dimmer selection
    /// border.
    /// </summary>
    private sealed class VersionButton : RadioButton
    {
        protected override void OnPaint(PaintEventArgs args)
        {
            if (Enabled)
            {
                base.OnPaint(args);
                return;
            }
            DrawDisabledButton(this, args.Graphics,
                Checked ? Highlight : Input,
                Checked ? DisabledSelection : Outline);
        }
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SupportUpdate support = new SupportUpdate(AppDomain.CurrentDomain.BaseDirectory);
        SupportUpdate.Active release = support.Current();
        // A downloaded release newer than the bundled one takes over and this process exits. If it
        // cannot be started, the bundled launcher runs instead, so a broken download never stops
        // the launcher from opening.
        if (release.Version > SupportUpdate.BundledVersion)
        {
            if (TryOpenRelease(release, Environment.GetEnvironmentVariable(SelectedGame),
                Environment.GetEnvironmentVariable(EnglishVersion) == "1"))
            {
                return;
            }
        }
        Application.Run(new Launcher());
    }
}
