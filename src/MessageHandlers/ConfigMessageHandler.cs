/*
 * Routes configuration messages to two key-value stores: LocalStorage for the localStorage_*
 * actions and ConfigStorage for the configStorage_* actions. HandleMessageAsync reads the action
 * name from the dynamic message and sends it to one private handler per action. Each handler reads
 * its fields, calls the store, logs each step through the context, and answers with
 * CreateUnifiedResponse, echoing the caller's requestId. The storage handlers catch exceptions and
 * report them in the response's success flag and error text instead of throwing. The localStorage
 * getItem handler also serves two reserved keys: "all" returns the whole store, and "versionCode"
 * returns the version plus an optional update check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using selrivia.CloudCpmputerN.MessageHandlers;
using selrivia.CloudCpmputerN.Storage;
using selrivia.CloudCpmputerN.Update;
using selrivia.CloudCpmputerN.Common;

namespace selrivia.CloudCpmputerN.MessageHandlers
{
    /// <summary>
    /// 配置消息处理器
    /// 负责处理所有配置相关的消息，包括localStorage和configStorage操作
    /// </summary>
    public class ConfigMessageHandler : BaseMessageHandler
    {
        /// <summary>
        /// Optional and may be null. When it is null, a versionCode request skips the update check
        /// and reports hasUpdate as false.
        /// </summary>
        private readonly UpdateManager updateManager;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="updateManager">更新管理器实例，用于检查更新状态</param>
        public ConfigMessageHandler(UpdateManager updateManager = null)
        {
            this.updateManager = updateManager;
        }

        /// <summary>
        /// The getter builds a new set on every read. It names the same ten actions that
        /// HandleMessageAsync's switch dispatches, so adding an action means changing both places.
        /// </summary>
        protected override HashSet<string> SupportedActions => new HashSet<string>
        {
            // localStorage 相关动作
            "localStorage_getItem",
            "localStorage_setItem", 
            "localStorage_removeItem",
            "localStorage_clear",
            "localStorage_key",
            // configStorage 相关动作
            "configStorage_getItem",
            "configStorage_setItem", 
            "configStorage_removeItem",
            "configStorage_clear",
            "configStorage_getAllConfig"
        };

        public override string HandlerName => "配置消息处理器";

        /// <summary>
        /// The message is bound dynamically, so the action, key, value, index and requestId members
        /// are resolved only at run time and are never checked at compile time.
        /// </summary>
        protected override async Task<MessageHandleResult> HandleMessageAsync(object message, IMessageHandleContext context)
        {
            dynamic msg = message;
            string action = msg.action;

            // Each case awaits exactly one handler and returns its result. Only an unlisted action
            // reaches default, which returns a failure naming the action.
            switch (action)
            {
                case "localStorage_getItem":
                    return await HandleGetItemAsync(msg, context);
                case "localStorage_setItem":
                    return await HandleSetItemAsync(msg, context);
                case "localStorage_removeItem":
                    return await HandleRemoveItemAsync(msg, context);
                case "localStorage_clear":
                    return await HandleClearAsync(msg, context);
                case "localStorage_key":
                    return await HandleKeyAsync(msg, context);
                case "configStorage_getItem":
                    return await HandleConfigGetItemAsync(msg, context);
                case "configStorage_setItem":
                    return await HandleConfigSetItemAsync(msg, context);
                case "configStorage_removeItem":
                    return await HandleConfigRemoveItemAsync(msg, context);
                case "configStorage_clear":
                    return await HandleConfigClearAsync(msg, context);
                case "configStorage_getAllConfig":
                    return await HandleGetAllConfigAsync(msg, context);
                default:
                    return MessageHandleResult.Failure($"不支持的配置操作: {action}", false);
            }
        }

        // ==================== localStorage 操作 ====================

        private async Task<MessageHandleResult> HandleGetItemAsync(dynamic message, IMessageHandleContext context)
        {
            // The key is read as a string. It is compared against the reserved names "all" and
            // "versionCode" before any LocalStorage lookup.
            string getKey = message.key;
            string requestId = message.requestId;

            context.LogToFile($"获取配置项: {getKey}, 请求ID: {requestId}");

            object responseData;
            // Because of this branch, an item actually stored under the key "all" or "versionCode"
            // can't be read through localStorage_getItem. Those names always return the aggregate
            // data instead.
            if (getKey == "all")
            {
                context.LogToFile("检测到获取所有配置请求（统一接口）");
                var allData = LocalStorage.GetAll();
                // GetAll may return null. The count then logs as 0, the loop is skipped, and null
                // is sent back as the data.
                context.LogToFile($"获取到的项目数量: {allData?.Count ?? 0}");
                if (allData != null)
                {
                    foreach (var item in allData)
                    {
                        context.LogToFile($"项目: {item.Key} = {item.Value}");
                    }
                }
                // This branch returns early with the whole dictionary as its data. It doesn't fall
                // through to the shared response built at the end of the method.
                var response1 = CreateUnifiedResponse("localStorage_getItem", true, allData, "获取所有配置成功", null, requestId);
                context.LogToFile($"获取所有配置处理完成（统一接口）");
                return MessageHandleResult.Success(response1, true);
            }
            else if (getKey == "versionCode")
            {
                // 获取版本号
                string version = Versions.GetCurrentVersion();
                context.LogToFile($"获取versionCode: {version}");
                
                // 检查更新状态
                bool hasUpdate = false;
                // The update check runs only when a manager was injected. For a versionCode
                // request, this is the only place in the handler that actually awaits.
                if (updateManager != null)
                {
                    try
                    {
                        context.LogToFile("开始检查更新状态...");
                        hasUpdate = await updateManager.CheckForUpdatesAsync();
                        context.LogToFile($"检查更新完成，结果: {hasUpdate}");
                    }
                    catch (Exception ex)
                    {
                        // A failed check is logged and swallowed, so the caller still gets a
                        // successful response with hasUpdate false rather than an error.
                        context.LogToFile($"检查更新失败: {ex.Message}");
                        // 检查更新失败时默认为false
                        hasUpdate = false;
                    }
                }
                
                // 返回包含version和hasUpdate的数据结构
                responseData = new { version, hasUpdate };
            }
            else
            {
                context.LogToFile($"从LocalStorage获取键值: {getKey}");
                // Ordinary keys go straight to LocalStorage. A missing key yields whatever GetItem
                // returns, logged as "null" when it is null, and the response is still marked
                // successful.
                responseData = LocalStorage.GetItem(getKey);
                context.LogToFile($"LocalStorage返回值: {responseData ?? "null"}");
            }
            
            var response = CreateUnifiedResponse("localStorage_getItem", true, responseData, $"获取配置项 {getKey} 成功", null, requestId);
            context.LogToFile($"获取配置: {getKey} = {responseData}");
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Stores the value as text, then mirrors the autoStart key to the startup setting. Any
        /// exception is captured in the response instead of being thrown.
        /// </summary>
        private async Task<MessageHandleResult> HandleSetItemAsync(dynamic message, IMessageHandleContext context)
        {
            string setKey = message.key;
            // The value is converted with ToString, so a non-string value is stored in its string
            // form. For example, a boolean true becomes "True".
            string setValue = message.value.ToString();
            string requestId = message.requestId;
            
            context.LogToFile($"设置配置项: {setKey} = {setValue}, 请求ID: {requestId}");
            
            bool success = true;
            string errorMessage = null;
            
            try
            {
                // The save comes first. If SetItem throws, the autoStart sync below never runs and
                // the response reports the failure.
                LocalStorage.SetItem(setKey, setValue);
                context.LogToFile("已保存到LocalStorage: " + setKey + " = " + setValue);
                
                // 如果是autoStart配置，同步到Windows注册表
                if (setKey == "autoStart")
                {
                    context.LogToFile("检测到autoStart配置，同步到Windows注册表");
                    // The comparison ignores case, so "true", "True" and "TRUE" turn auto-start
                    // on. Any other text, such as "1" or "yes", turns it off.
                    bool isAutoStart = setValue.ToLower() == "true";
                    bool registrySuccess = selrivia.CloudCpmputerN.Common.AutoStartHelper.SetAutoStart(isAutoStart);
                    context.LogToFile($"同步开机启动设置到注册表: {isAutoStart}, 结果: {(registrySuccess ? "成功" : "失败")}");
                    
                    // 如果注册表同步失败，可以记录错误但不影响配置保存
                    if (!registrySuccess)
                    {
                        // A failed registry sync leaves success true, since the value was already
                        // saved. The response then carries both the success message and this error
                        // text.
                        errorMessage = "注册表同步失败";
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = ex.Message;
                context.LogToFile("localStorage_setItem操作失败: " + ex.Message);
            }
            
            // The response echoes the key and the string form of the value. These are sent whether
            // or not the save succeeded.
            var response = CreateUnifiedResponse(
                "localStorage_setItem", 
                success, 
                new { key = setKey, value = setValue }, 
                success ? "设置配置项 " + setKey + " 成功" : "设置配置项失败", 
                errorMessage, 
                requestId
            );
            
            context.LogToFile($"保存localStorage: {setKey} = {setValue}, 成功: {success}");
            // The handler result is Success even when the storage call failed. The real outcome
            // travels in the success flag of the unified response.
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Removes one key from LocalStorage. A thrown exception becomes success false with its
        /// message as the error text.
        /// </summary>
        private async Task<MessageHandleResult> HandleRemoveItemAsync(dynamic message, IMessageHandleContext context)
        {
            string removeKey = message.key;
            string requestId = message.requestId;
            
            context.LogToFile($"删除配置项: {removeKey}, 请求ID: {requestId}");
            
            bool success = true;
            string errorMessage = null;
            
            try
            {
                LocalStorage.RemoveItem(removeKey);
                context.LogToFile($"已从LocalStorage删除: {removeKey}");
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = ex.Message;
                context.LogToFile("localStorage_removeItem操作失败: " + ex.Message);
            }
            
            var response = CreateUnifiedResponse(
                "localStorage_removeItem", 
                success, 
                new { key = removeKey }, 
                success ? "删除配置项 " + removeKey + " 成功" : "删除配置项失败", 
                errorMessage, 
                requestId
            );
            
            context.LogToFile($"删除localStorage项: {removeKey}, 成功: {success}");
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Empties LocalStorage and returns no data. Only the success flag and messages tell the
        /// caller what happened.
        /// </summary>
        private async Task<MessageHandleResult> HandleClearAsync(dynamic message, IMessageHandleContext context)
        {
            string requestId = message.requestId;
            
            context.LogToFile($"清空配置，请求ID: {requestId}");
            
            bool success = true;
            string errorMessage = null;
            
            try
            {
                LocalStorage.Clear();
                context.LogToFile("已清空LocalStorage");
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = ex.Message;
                context.LogToFile("localStorage_clear操作失败: " + ex.Message);
            }
            
            var response = CreateUnifiedResponse(
                "localStorage_clear", 
                success, 
                null, 
                success ? "清空配置成功" : "清空配置失败", 
                errorMessage, 
                requestId
            );
            
            context.LogToFile($"清空localStorage, 成功: {success}");
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Returns the key name at a position in LocalStorage. The response data is just that key
        /// string.
        /// </summary>
        private async Task<MessageHandleResult> HandleKeyAsync(dynamic message, IMessageHandleContext context)
        {
            // The index is cast from the dynamic member to int. This happens outside any try, so a
            // value that can't convert throws from this handler instead of producing an error
            // response.
            int keyIndex = (int)message.index;
            string requestId = message.requestId;
            
            context.LogToFile($"获取键名，索引: {keyIndex}, 请求ID: {requestId}");
            
            // 调用LocalStorage.Key方法获取键名
            string resultKey = LocalStorage.Key(keyIndex);
            context.LogToFile($"LocalStorage.Key({keyIndex})返回: {resultKey ?? "null"}");
            
            var response = CreateUnifiedResponse(
                "localStorage_key", 
                true, 
                resultKey, 
                $"获取索引 {keyIndex} 的键名成功", 
                null, 
                requestId
            );
            
            context.LogToFile($"获取localStorage键名: index={keyIndex}, key={resultKey}");
            return MessageHandleResult.Success(response, true);
        }

        // ==================== configStorage 操作 ====================

        private async Task<MessageHandleResult> HandleConfigGetItemAsync(dynamic message, IMessageHandleContext context)
        {
            string getKey = message.key;
            string requestId = message.requestId;
            
            context.LogToFile("获取配置项: " + getKey + ", 请求ID: " + requestId);
            
            // 从 ConfigStorage 获取值（而不是 LocalStorage）
            var configData = ConfigStorage.GetValue(getKey);
            context.LogToFile("ConfigStorage.GetValue(" + getKey + ")返回: " + (configData != null ? configData.ToString() : "null"));
            
            // The value is returned as its string form, and null stays null. Callers never receive
            // a typed value from this action.
            var responseData = configData?.ToString();
            
            // This response is always marked successful. A missing key is reported as success with
            // null data.
            var response = CreateUnifiedResponse("configStorage_getItem", true, responseData, "获取配置项 " + getKey + " 成功", null, requestId);
            
            context.LogToFile("获取configStorage: " + getKey + " = " + responseData);
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Mirrors the localStorage set path but writes to ConfigStorage. It has no autoStart
        /// special case.
        /// </summary>
        private async Task<MessageHandleResult> HandleConfigSetItemAsync(dynamic message, IMessageHandleContext context)
        {
            string setKey = message.key;
            string setValue = message.value.ToString();
            string requestId = message.requestId;
            
            context.LogToFile($"设置配置项: {setKey} = {setValue}, 请求ID: {requestId}");
            
            bool success = true;
            string errorMessage = null;
            
            try
            {
                ConfigStorage.SetValue(setKey, setValue);
                context.LogToFile("已保存到ConfigStorage: " + setKey + " = " + setValue);
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = ex.Message;
                context.LogToFile("configStorage_setItem操作失败: " + ex.Message);
            }
            
            var response = CreateUnifiedResponse(
                "configStorage_setItem", 
                success, 
                new { key = setKey, value = setValue }, 
                success ? "设置配置项 " + setKey + " 成功" : "设置配置项失败", 
                errorMessage, 
                requestId
            );
            
            context.LogToFile($"保存configStorage: {setKey} = {setValue}, 成功: {success}");
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Removes one key from ConfigStorage. A thrown exception becomes success false with the
        /// exception message as the error text.
        /// </summary>
        private async Task<MessageHandleResult> HandleConfigRemoveItemAsync(dynamic message, IMessageHandleContext context)
        {
            string removeKey = message.key;
            string requestId = message.requestId;
            
            context.LogToFile("删除配置项: " + removeKey + ", 请求ID: " + requestId);
            
            bool success = true;
            string errorMessage = null;
            
            try
            {
                ConfigStorage.RemoveValue(removeKey);
                context.LogToFile("已从ConfigStorage删除: " + removeKey);
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = ex.Message;
                context.LogToFile("configStorage_removeItem操作失败: " + ex.Message);
            }
            
            var response = CreateUnifiedResponse(
                "configStorage_removeItem", 
                success, 
                new { key = removeKey }, 
                success ? "删除配置项 " + removeKey + " 成功" : "删除配置项失败", 
                errorMessage, 
                requestId
            );
            
            context.LogToFile($"删除configStorage项: {removeKey}, 成功: {success}");
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Calls ConfigStorage.ClearAll. The response carries no data, only the success flag and
        /// messages.
        /// </summary>
        private async Task<MessageHandleResult> HandleConfigClearAsync(dynamic message, IMessageHandleContext context)
        {
            string requestId = message.requestId;
            
            context.LogToFile($"清空配置，请求ID: {requestId}");
            
            bool success = true;
            string errorMessage = null;
            
            try
            {
                ConfigStorage.ClearAll();
                context.LogToFile("已清空ConfigStorage");
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = ex.Message;
                context.LogToFile("configStorage_clear操作失败: " + ex.Message);
            }
            
            var response = CreateUnifiedResponse(
                "configStorage_clear", 
                success, 
                null, 
                success ? "清空配置成功" : "清空配置失败", 
                errorMessage, 
                requestId
            );
            
            context.LogToFile($"清空configStorage, 成功: {success}");
            return MessageHandleResult.Success(response, true);
        }

        /// <summary>
        /// Returns the whole ConfigStorage dictionary. This is the configStorage counterpart of
        /// localStorage_getItem with the key "all".
        /// </summary>
        private async Task<MessageHandleResult> HandleGetAllConfigAsync(dynamic message, IMessageHandleContext context)
        {
            string requestId = message.requestId;
            
            context.LogToFile("获取所有配置，请求ID: " + requestId);
            
            bool success = true;
            string errorMessage = null;
            // Starts as null, so a failed read sends null as the data alongside success false.
            Dictionary<string, object> allConfig = null;
            
            try
            {
                allConfig = ConfigStorage.GetAllConfig();
                // Count is read inside the try. If GetAllConfig returns null, this line throws and
                // the request is reported as a failure rather than an empty success.
                context.LogToFile($"获取到 {allConfig.Count} 个配置项");
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = ex.Message;
                context.LogToFile("configStorage_getAllConfig操作失败: " + ex.Message);
            }
            
            var response = CreateUnifiedResponse(
                "configStorage_getAllConfig", 
                success, 
                allConfig, 
                success ? "获取所有配置成功" : "获取所有配置失败", 
                errorMessage, 
                requestId
            );
            
            context.LogToFile("获取所有configStorage配置, 成功: " + success);
            // As with the other storage actions, the handler result is Success. The outcome of the
            // read is carried in the response's success flag.
            return MessageHandleResult.Success(response, true);
        }
    }
}
