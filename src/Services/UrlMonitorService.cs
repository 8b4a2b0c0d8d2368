/*
 * Watches WebView2 navigation starts, matches each URL against an in-memory rule list, and starts
 * the built-in action named by every matching rule. AttachWebView must run first, since only it
 * hooks the event; rules can be added or removed at any time after that. Actions start without
 * being awaited. "connected" starts a billing session, "away" and "cancel" restore the window, and
 * "exit" destroys the session. Restoring and exiting may also navigate to the recover URL. Session
 * and auth data come from the static CloudSessionContext, and window work is marshalled to the
 * form through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using selrivia.CloudCpmputerN.Common.Log;
 
using Newtonsoft.Json.Linq;
using selrivia.CloudCpmputerN.CloudSDK;
using System.Net.Http;

 

namespace selrivia.CloudCpmputerN.Services
{
    /// <summary>
    /// URL 监控服务：订阅 WebView2 导航事件，匹配规则并触发内置动作或自定义回调
    /// </summary>
    public class UrlMonitorService
    {
        private readonly ILogger _logger;
        private readonly WebViewForm _webViewForm;
        /// <summary>
        /// Stays null until AttachWebView is called, so no rule can fire before then.
        /// </summary>
        private CoreWebView2? _webView;
        private readonly List<UrlMonitorRule> _rules = new();
        /// <summary>
        /// Guards against adding OnNavigationStarting more than once, which would run every matched
        /// action twice per navigation.
        /// </summary>
        private bool _subscribed;

        /// <summary>
        /// Both dependencies are required, and a null for either throws at construction rather than
        /// later inside an event handler.
        /// </summary>
        public UrlMonitorService(ILogger logger, WebViewForm webViewForm)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _webViewForm = webViewForm ?? throw new ArgumentNullException(nameof(webViewForm));
        }

        /// <summary>
        /// 附加到 WebView2 以订阅导航事件
        /// </summary>
        public void AttachWebView(CoreWebView2 webView)
        {
            // The reference is stored before the subscription check, so a repeat call still
            // updates _webView but adds no second handler.
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            if (_subscribed) return;

            _webView.NavigationStarting += OnNavigationStarting;
            _subscribed = true;
            _logger.LogMessage("[UrlMonitorService] 已订阅 NavigationStarting 事件");
        }

        /// <summary>
        /// 添加规则
        /// </summary>
        public string AddRule(string pattern, MatchType matchType, string? builtInAction = null, object? customData = null)
        {
            // Whitespace-only patterns are rejected because an empty Contains pattern would match
            // every URL (IndexOf returns 0).
            if (string.IsNullOrWhiteSpace(pattern))
                throw new ArgumentException("pattern 不能为空", nameof(pattern));

            // The ID is a GUID in "N" format, 32 hex digits without hyphens. A null action becomes
            // "none", which reaches the default branch and does nothing.
            var rule = new UrlMonitorRule
            {
                Id = Guid.NewGuid().ToString("N"),
                Pattern = pattern,
                MatchType = matchType,
                BuiltInAction = builtInAction ?? "none",
                CustomData = customData
            };
            // Rules keep insertion order, which is the order their actions start. Duplicate
            // patterns are allowed, and each one fires separately.
            _rules.Add(rule);
            _logger.LogMessage($"[UrlMonitorService] 添加规则: {rule.Id}, 模式: {rule.Pattern}, 匹配: {rule.MatchType}, 动作: {rule.BuiltInAction}");
            return rule.Id;
        }

        /// <summary>
        /// 移除规则
        /// </summary>
        public bool RemoveRule(string ruleId)
        {
            // IDs are compared exactly and case-sensitively. An unknown ID returns false and logs
            // nothing.
            var idx = _rules.FindIndex(r => r.Id == ruleId);
            if (idx >= 0)
            {
                var removed = _rules[idx];
                _rules.RemoveAt(idx);
                _logger.LogMessage($"[UrlMonitorService] 移除规则: {removed.Id}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// 清空规则
        /// </summary>
        public void ClearRules()
        {
            // Unlike RemoveRule, clearing writes no log entry.
            _rules.Clear();
        }

        /// <summary>
        /// 列出当前规则
        /// </summary>
        public IReadOnlyList<UrlMonitorRule> ListRules()
        {
            // Returns a new list, so callers cannot add or remove rules through it, though the
            // rule objects themselves are shared.
            return _rules.ToList();
        }

        // ---- 内部事件处理 ----
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                var url = e.Uri ?? string.Empty;
                // Navigations without a URI are ignored entirely: they are not logged and not
                // matched.
                if (string.IsNullOrEmpty(url)) return;

                _logger.LogMessage($"[UrlMonitorService] NavigationStarting: {url}, Kind: {e.NavigationKind}");
                // Back and forward navigation is allowed only within web.belteren.example. Any
                // other host is cancelled before rule matching, so no action fires for it. A URL
                // that cannot be parsed is only logged and still goes on to matching.
                if (e.NavigationKind == CoreWebView2NavigationKind.BackOrForward)
                {
                    try
                    {
                        // A relative or malformed string makes the Uri constructor throw, which
                        // lands in the inner catch.
                        var targetUri = new Uri(url);
                        if (!string.Equals(targetUri.Host, "web.belteren.example", StringComparison.OrdinalIgnoreCase))
                        {
                            e.Cancel = true;
                            _logger.LogMessage("[UrlMonitorService] 已拦截非 web.belteren.example 的历史导航: " + url);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("[UrlMonitorService] URL解析失败: " + ex.Message);
                    }
                }
                // The list is snapshotted with ToList before any action starts, so rule changes
                // made by an action do not affect this pass.
                var matched = _rules.Where(r => IsMatch(url, r)).ToList();
                if (matched.Count == 0) return;

                foreach (var rule in matched)
                {
                    _logger.LogMessage($"[UrlMonitorService] URL 匹配规则: {rule.Id}, URL: {url}");
                    // 路由内置动作 并执行
                    _ = ExecuteBuiltInActionAsync(rule.BuiltInAction);
                }
            }
            catch (Exception ex)
            {
                // Keeps exceptions from escaping into the WebView2 event dispatch.
                _logger.LogMessage("[UrlMonitorService] 导航监控处理失败: " + ex.Message);
            }
        }

        private bool IsMatch(string url, UrlMonitorRule rule)
        {
            switch (rule.MatchType)
            {
                case MatchType.Exact:
                    return string.Equals(url, rule.Pattern, StringComparison.OrdinalIgnoreCase);
                case MatchType.Contains:
                default:
                    return url.IndexOf(rule.Pattern, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// 执行内置动作（已接入会话接口）
        /// </summary>
        private async Task ExecuteBuiltInActionAsync(string action)
        {
            try
            {
                // Lower-casing lets "Exit" and "EXIT" reach the same branch. ToLower uses the
                // current culture.
                switch (action.ToLower())
                {
                    case "connected":
                        {
                            // 开始计费
                            object? sessionData = null;
                         
                            // Session data is sent as a JObject when it parses as JSON, and
                            // otherwise as the raw string. When it is blank, null is sent.
                            var sj = CloudSessionContext.SessionDataJson; 
                            if (!string.IsNullOrWhiteSpace(sj))
                            {

                                try { sessionData = JObject.Parse(sj); } catch { sessionData = sj; }
                            }
                            // The service is disposed at the end of this case block. A failed
                            // start is only logged and not retried.
                            using var svc = new ComputerSessionService(_logger);
                            var resp = await svc.StartSessionAsync(CloudSessionContext.AuthJson,sessionData);
                            _logger.LogMessage($"[UrlMonitorService] StartSessionAsync: {(resp.IsSuccess ? "成功" : "失败")} 状态={resp.StatusCode}" );

                         
                            break;

                        }
                    // Both actions share the same handling: restore the window and optionally
                    // return to the recover URL.
                    case "away":
                    case "cancel":
                    {
                        // 恢复窗口，若有 recoverUrl 则导航并清史
                        var recoverUrl = CloudSessionContext.RecoverUrl;
                        if (!string.IsNullOrWhiteSpace(recoverUrl))
                        {
                            var target = recoverUrl!;
                            if (!(target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                || target.StartsWith("file://", StringComparison.OrdinalIgnoreCase)))
                            {
                                target = "https://" + target;
                            }

                            // This code may run after awaits on another thread, so the window
                            // calls are posted to the form's thread. Because the async lambda is
                            // an Action, its exceptions are not seen by the catch below.
                            _webViewForm.BeginInvoke(new Action(async () =>
                            {
                                _webViewForm.RestoreWindow();
                                await _webViewForm.NavigateAndClearHistoryAsync(target);
                            }));
                        }
                        else
                        {
                            // With no recover URL, the window is only restored and no navigation
                            // happens.
                            _webViewForm.BeginInvoke(new Action(() =>
                            {
                                _webViewForm.RestoreWindow();
                            }));
                        }

                        break;
                    }
                    case "exit":
                    {
                        // 结束计费
                        object? recoverData = null;
                         
                        // Recover data goes through the same JSON-or-raw-string fallback as the
                        // session data in "connected".
                        var rj = CloudSessionContext.RecoverDataJson; 
                        if (!string.IsNullOrWhiteSpace(rj))
                        {
 
                            try { recoverData = JObject.Parse(rj); } catch { recoverData = rj; }
                        }
                        var sessionDuration=string.Empty;
                        var consumedCoins=string.Empty;
                        using var svc = new ComputerSessionService(_logger);
                        // The destroy call uses the same auth JSON as the start call.
                        var resp = await svc.DestroySessionAsync(CloudSessionContext.AuthJson,recoverData);
                        // A failed destroy or a reply without Data.Data leaves both fields empty;
                        // the window is still restored and the recover URL still opened.
                        sessionDuration=(string)resp.Data?.Data?.sessionDurationDesc;
                        consumedCoins=(string)resp.Data?.Data?.consumedCoins;
                        _logger.LogMessage($"[UrlMonitorService] DestroySessionAsync: {(resp.IsSuccess ? "成功" : "失败")} 状态={resp.StatusCode},sessionDuration:{sessionDuration},consumedCoins:{consumedCoins}" );
 
                        // 根据 destroy 后的 recoverUrl 导航并加查询参数
                        var recoverUrl = CloudSessionContext.RecoverUrl;
                        if (!string.IsNullOrWhiteSpace(recoverUrl))
                        {
                            var target = recoverUrl!;
                            if (!(target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                || target.StartsWith("file://", StringComparison.OrdinalIgnoreCase)))
                            {
                                target = "https://" + target;
                            }
                            target += (target.Contains("?") ? "&" : "?")
                                + $"sessionDuration={sessionDuration}&consumedCoins={consumedCoins}&type=1";
 
                            _webViewForm.BeginInvoke(new Action(async () =>
                            {
                                _webViewForm.RestoreWindow();
                                await _webViewForm.NavigateAndClearHistoryAsync(target);
                            }));
                        }
                        else
                        {
                            _webViewForm.BeginInvoke(new Action(() =>
                            {
                                _webViewForm.RestoreWindow();
                            }));
                        }

                        break;
                    }
                    // "none" and any unrecognised action arrive here and do nothing.
                    default:
                        // 不处理未知动作
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures of the session calls, including network errors, end up here and are
                // logged by message only.
                _logger.LogMessage("[UrlMonitorService] 内置动作执行异常: " + ex.Message);
            }
        }
    }
}
