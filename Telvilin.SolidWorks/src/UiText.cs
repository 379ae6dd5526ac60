/*
 * Localizes the add-in's user-facing text into English or Chinese from one table that maps keys to
 * pairs of texts, and turns errors into that text. UiException stores a resource key and format
 * values, so its text can be rebuilt later in the chosen language, while its own Message is built
 * in English. A UiText instance is chosen once from a preference, the SOLIDWORKS language or the
 * Windows UI culture. Get then formats the matching entry, and Error and ApiError map exceptions
 * and server error codes onto keys before calling Get.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace Telvilin.SolidWorks
{
    public sealed class UiException : InvalidOperationException
    {
        /// <summary>
        /// Key and Values are kept so that UiText.Error can render the same message again in the
        /// user's language.
        /// </summary>
        public readonly string Key;
        public readonly object[] Values;
        /// <summary>
        /// The base message comes from the English table, so an unknown key throws
        /// ArgumentException here, before the exception is raised.
        /// </summary>
        public UiException(string key, params object[] values)
            : base(UiText.English.Get(key, values)) { Key = key; Values = values; }
    }

    public sealed class UiText
    {
        /// <summary>
        /// Picks column 1 of each pair when true and column 0 otherwise. It is fixed at
        /// construction.
        /// </summary>
        public readonly bool Chinese;
        /// <summary>
        /// Shared English instance used by UiException, so every UiException Message is English
        /// whatever language the panel shows.
        /// </summary>
        public static readonly UiText English = new UiText(false);

        /// <summary>
        /// Each entry holds the English text at index 0 and the Chinese text at index 1.
        /// Placeholders {0} to {2} are filled by Get. Entries starting with a newline are meant to
        /// be appended to another message.
        /// </summary>
        static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]> {
            {"connected", new[] {"Connected · {0}","已连接 · {0}"}},{"connection_options", new[] {"Connection options","连接选项"}},
            {"library", new[] {"Asset library","资产库"}},{"search", new[] {"Search models","搜索模型"}},{"all_models", new[] {"All models","全部模型"}},
            {"no_models", new[] {"No matching models.","没有匹配的模型。"}},{"library_count", new[] {"{0} STEP models in this workspace.","当前工作空间有 {0} 个 STEP 模型。"}},
            {"import", new[] {"Import selected model","导入所选模型"}},{"downloading", new[] {"Downloading STEP…","正在下载 STEP…"}},
            {"imported", new[] {"Imported into a new document. Save it as a SOLIDWORKS file when ready.","已导入新文档，可另存为 SOLIDWORKS 文件。"}},
            {"import_failed", new[] {"STEP import failed. SOLIDWORKS error code: {0}.","STEP 导入失败，SOLIDWORKS 错误码：{0}。"}},{"step_import_note", new[] {"Opens in a new document.","打开为新文档。"}},
            {"glb_note", new[] {"GLB is a mesh model. Open it with the TELVILIN Blender plugin or in the portal.","GLB 为网格模型，可在 TELVILIN Blender 插件或门户打开。"}},
            {"cover_loading", new[] {"Loading thumbnail…","正在加载缩略图…"}},{"cover_missing", new[] {"Thumbnail unavailable. Generate a preview in TELVILIN, then refresh.","暂无缩略图，可在 TELVILIN 生成预览后刷新。"}},
            {"cover_upload_missing", new[] {"\nModel saved; thumbnail unavailable. You can generate it in TELVILIN.","\n模型已保存，缩略图暂不可用，可在 TELVILIN 生成预览。"}},
            {"uploaded_cover_missing", new[] {"Model uploaded. Thumbnail transfer cancelled; refresh the library.","模型已上传，缩略图传输已取消，请刷新资产库。"}},
            {"authorize", new[] {"Authorize with a SOLIDWORKS connection code.","使用 SOLIDWORKS 连接码授权。"}},{"open_portal", new[] {"Open TELVILIN portal","打开 TELVILIN 门户"}},
            {"portal_failed", new[] {"Open the TELVILIN portal in your browser.","请在浏览器中手动打开 TELVILIN 门户。"}},{"connection", new[] {"Connection","连接"}},
            {"code", new[] {"SOLIDWORKS connection code","SOLIDWORKS 连接码"}},{"connect", new[] {"Connect","连接"}},{"refresh", new[] {"Refresh library","刷新资产库"}},
            {"disconnect", new[] {"Disconnect","断开连接"}},{"forget", new[] {"Forget local access","清除本地授权"}},{"disconnect_first", new[] {"Disconnect or forget local access before entering a new code.","请输入新连接码前，先断开连接或清除本地授权。"}},
            {"disconnected", new[] {"Disconnected. The connection slot has been released.","连接已断开，额度已释放。"}},{"forgotten", new[] {"Local access cleared. Manage the connection slot in TELVILIN.","本地授权已清除；请到 TELVILIN 管理连接额度。"}},
            {"export", new[] {"Model export","模型导出"}},{"name", new[] {"Name","名称"}},{"upload_mode", new[] {"Upload","上传方式"}},
            {"new_asset", new[] {"New STEP asset","新建 STEP 资产"}},{"update_asset", new[] {"Update selected STEP version","更新所选 STEP 版本"}},{"assets", new[] {"Workspace STEP assets","工作空间 STEP 资产"}},
            {"upload", new[] {"Export and upload","导出并上传"}},{"cancel", new[] {"Cancel transfer","取消传输"}},{"notes", new[] {"Exports the active part or assembly as STEP.","将当前零件或装配体导出为 STEP。"}},
            {"restored", new[] {"Local access restored. Refresh the library to check your connection.","已读取本机授权，刷新资产库以检查连接。"}},{"busy", new[] {"Working…","正在处理…"}},
            {"cancelled", new[] {"Transfer cancelled. Check the TELVILIN library before retrying an upload.","传输已取消。重试上传前请先检查 TELVILIN 资产库。"}},
            {"operation_failed", new[] {"Operation failed. Check your model, network and local credential storage.","操作失败，请检查模型、网络和本地授权存储。"}},
            {"context", new[] {"Workspace: {0}\nAccess: {1} · STEP assets: {2}","工作空间：{0}\n权限：{1} · STEP 资产：{2}"}},
            {"select_asset", new[] {"Refresh the library and select a STEP asset first.","请先刷新资产库并选择 STEP 资产。"}},{"version_changed", new[] {"The cloud version has changed. Refresh the library and select it again.","云端版本已变化，请刷新资产库后重新选择。"}},
            {"confirm", new[] {"Confirm upload","确认上传"}},{"confirm_body", new[] {"Workspace: {0}\n{1}\nExport the complete active part or assembly configuration?","工作空间：{0}\n{1}\n导出当前完整零件或装配体的活动配置？"}},
            {"update_name_hint", new[] {"Name follows the selected asset. Rename it in TELVILIN.","名称跟随所选资产，可在 TELVILIN 中修改名称。"}},{"update_target", new[] {"Update: {0}","更新：{0}"}},
            {"confirm_button", new[] {"Upload","上传"}},{"back", new[] {"Cancel","取消"}},{"upload_cancelled", new[] {"Upload cancelled.","已取消上传。"}},{"uploading", new[] {"Uploading STEP…","正在上传 STEP…"}},
            {"success", new[] {"Uploaded: {0}\nCheck conversion status and preview in the TELVILIN portal.","上传成功：{0}\n请到 TELVILIN 门户查看转换状态与预览。"}},
            {"warnings", new[] {"\nSOLIDWORKS export warnings: {0}","\nSOLIDWORKS 导出警告：{0}"}},{"owner", new[] {"Owner","所有者"}},{"admin", new[] {"Administrator","管理员"}},{"member", new[] {"Member","成员"}},
            {"thread", new[] {"Model export must run on the SOLIDWORKS main thread.","模型导出需要在 SOLIDWORKS 主线程执行。"}},
            {"model_required", new[] {"Open a part or assembly first. Drawings cannot be uploaded as 3D models.","请先打开零件或装配体；工程图不能上传为三维模型。"}},
            {"step_protocol", new[] {"Could not set the STEP export protocol.","无法设置 STEP 导出协议。"}},
            {"export_failed", new[] {"STEP export failed. SOLIDWORKS error code: {0}.","STEP 导出失败，SOLIDWORKS 错误码：{0}。"}},
            {"callback", new[] {"Could not initialize SOLIDWORKS callbacks.","无法初始化 SOLIDWORKS 回调。"}},{"pane", new[] {"Could not create the TELVILIN task pane.","无法创建 TELVILIN 任务窗格。"}},
            {"load_failed", new[] {"TELVILIN could not load. Check the package and SOLIDWORKS version.","TELVILIN 加载失败，请检查安装包和 SOLIDWORKS 版本。"}},
            {"timeout", new[] {"Network timeout must be between 1 and 300 seconds.","网络超时应为 1–300 秒。"}},{"url", new[] {"Use HTTPS. Development HTTP is allowed only on this computer.","请使用 HTTPS，开发模式的 HTTP 仅允许本机地址。"}},
            {"vault", new[] {"Local credentials could not be read. Back up the damaged file, remove it and reconnect.","本地授权无法读取，请备份并移除损坏文件后重新连接。"}},{"code_required", new[] {"Enter a SOLIDWORKS connection code.","请填写 SOLIDWORKS 连接码。"}},{"filename", new[] {"Enter a valid model name, up to 200 characters.","请填写有效模型名称，最多 200 个字符。"}},
            {"expired_code", new[] {"The code has expired or was used. Generate a new SOLIDWORKS code in TELVILIN.","连接码已使用或过期，请在 TELVILIN 生成新的 SOLIDWORKS 连接码。"}},{"expired_session", new[] {"Access has expired. Generate a new connection code.","授权已失效，请生成新的连接码。"}},
            {"quota", new[] {"The workspace connection allowance is full. Manage connections in TELVILIN.","工作空间连接额度已满，请在 TELVILIN 管理连接。"}},{"file_large", new[] {"The model exceeds the file size allowance.","模型超过允许的文件大小限制。"}},
            {"permission", new[] {"This connection does not have permission for this operation.","当前连接没有此操作的权限。"}},{"unavailable", new[] {"The service connection was interrupted. Check the library before retrying an upload.","服务连接中断，重试上传前请先检查资产库。"}},
            {"rate_limit", new[] {"Too many connection attempts. Try again later.","连接尝试过于频繁，请稍后再试。"}},{"step_only", new[] {"Version updates require a STEP asset.","版本更新需要选择 STEP 资产。"}},
            {"server_response", new[] {"The service did not return a valid response. Check that SOLIDWORKS integration is deployed at this service address.","服务响应无效，请确认此服务地址已部署 SOLIDWORKS 接入功能。"}},
            {"api_error", new[] {"TELVILIN could not complete the operation ({0}).","TELVILIN 未能完成此操作（{0}）。"}}
        };

        public UiText(bool chinese) { Chinese = chinese; }

        public static UiText Resolve(string preference, string solidWorksLanguage, string windowsLanguage)
        {
            // A null, empty or "auto" preference defers to the SOLIDWORKS language, or to the
            // Windows culture when that is empty. For example, ("auto", "", "zh-CN") yields
            // "zh-CN", while preference "en" overrides both system values.
            string language = string.IsNullOrEmpty(preference) || preference == "auto"
                ? (string.IsNullOrEmpty(solidWorksLanguage) ? windowsLanguage : solidWorksLanguage)
                : preference;
            // Matches the prefixes "zh" or "chinese" in any case. "Chinese-Simplified" and "ZH-tw"
            // give Chinese, while null, "english" or "en-US" give English.
            return new UiText(language != null &&
                (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ||
                 language.StartsWith("chinese", StringComparison.OrdinalIgnoreCase)));
        }

        public static UiText ForApplication(ISldWorks app, string preference)
        {
            string language = null;
            // A null app or a COMException leaves language null, so the Windows UI culture name
            // decides.
            try { if (app != null) language = app.GetCurrentLanguage(); }
            catch (COMException) { }
            return Resolve(preference, language, CultureInfo.CurrentUICulture.Name);
        }

        public string Get(string key, params object[] values)
        {
            string[] pair;
            // An unknown key throws instead of returning the key itself, so a mistyped key fails
            // at the call.
            if (!Words.TryGetValue(key, out pair)) throw new ArgumentException("Unknown UI resource: " + key);
            // The invariant culture keeps numeric values such as error codes formatted the same on
            // every locale. A text with more placeholders than values given throws
            // FormatException.
            return string.Format(CultureInfo.InvariantCulture, pair[Chinese ? 1 : 0], values);
        }

        /// <summary>
        /// Converts any exception into display text in this instance's language, so raw exception
        /// messages never reach the user.
        /// </summary>
        public string Error(Exception error)
        {
            UiException ui = error as UiException;
            // Re-renders the stored key and values, so a UiException raised with an English
            // Message still appears in Chinese when Chinese is selected.
            if (ui != null) return Get(ui.Key, ui.Values);
            ApiException api = error as ApiException;
            // Server failures go through ApiError by their Code, and every other exception type
            // gets the generic operation_failed text.
            if (api != null) return ApiError(api.Code);
            return Get("operation_failed");
        }

        /// <summary>
        /// Maps server error codes onto resource keys, with several codes sharing one text. Any
        /// code not listed is shown inside api_error; for example, "X_FAILED" becomes "TELVILIN
        /// could not complete the operation (X_FAILED)."
        /// </summary>
        public string ApiError(string code)
        {
            switch (code)
            {
                case "PAIRING_EXPIRED": return Get("expired_code");
                case "SESSION_EXPIRED":
                // An installation mismatch gets the same text as an expired session, asking the
                // user to generate a new connection code.
                case "SOLIDWORKS_INSTALLATION_MISMATCH": return Get("expired_session");
                case "SITE_QUOTA_EXCEEDED": return Get("quota");
                case "FILE_TOO_LARGE": return Get("file_large");
                case "CONNECTION_PERMISSION_DENIED":
                case "MANAGER_REQUIRED": return Get("permission");
                case "SERVICE_UNAVAILABLE": return Get("unavailable");
                case "AUTH_RATE_LIMITED": return Get("rate_limit");
                case "VERSION_SCOPE_MISMATCH": return Get("step_only");
                // Both a generic HTTP failure and an unparseable response point the user to check
                // the service address.
                case "HTTP_ERROR":
                case "INVALID_SERVER_RESPONSE": return Get("server_response");
                default: return Get("api_error", code);
            }
        }

        public string Role(string role)
        {
            // The comparison is exact and case-sensitive. Any other value, including null or
            // "owner", is shown as Member.
            return role == "OWNER" ? Get("owner") : role == "ADMIN" ? Get("admin") : Get("member");
        }

        /// <summary>
        /// Exposes every resource key in the table, without the texts, as an enumerable.
        /// </summary>
        public static IEnumerable<string> Keys { get { return Words.Keys; } }
    }
}
