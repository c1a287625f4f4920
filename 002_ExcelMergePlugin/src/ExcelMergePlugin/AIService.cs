/*
 * Sends prompts to OpenAI-compatible Chat Completions endpoints and turns the JSON reply into an
 * AIResponse that holds either the content or an error message. GetProviders builds the preset
 * endpoint list, and GetProvider picks one by id or falls back to the first preset. Generate and
 * both TestConnection overloads build a system and user prompt and call the two-message Chat,
 * which forwards to the multi-message Chat. That method checks its inputs, posts with
 * HttpWebRequest and hands the body to ParseResponse; on a WebException it reads the error body
 * and maps it through ParseErrorMessage. Failures come back as values and are not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ExcelMergePlugin
{
    /// <summary>
    /// AI 服务（支持 DeepSeek、通义千问、智谱 GLM、Kimi、OpenAI 和自定义兼容接口）
    /// 所有服务都使用 OpenAI 兼容的 Chat Completions JSON 协议。
    /// </summary>
    public sealed class AIProviderOption
    {
        /// <summary>
        /// Matched case-insensitively by GetProvider, and used by ApiKeyManager as the suffix of
        /// each provider's registry value name.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ApiUrl { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// Marks the entry whose ApiUrl and ModelName start empty and must be supplied by the user;
        /// ApiKeyManager.GetConnectionSettings does not fill blanks from the preset for it.
        /// </summary>
        public bool IsCustom { get; set; }

        /// <summary>
        /// List and combo controls show an object item through ToString, so the display name is
        /// what appears.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    public static class AIService
    {
        /// <summary>
        /// Used by Generate and by the first preset, so the parameterless test and formula
        /// generation always target this endpoint, whatever settings are saved.
        /// </summary>
        private const string ApiUrl = "https://api.deepseek.com/chat/completions";
        private const string ModelName = "deepseek-chat";

        /// <summary>
        /// A new list is built on every call, so callers can edit the returned objects without
        /// changing later results. Index 0 is the fallback that GetProvider returns.
        /// </summary>
        public static List<AIProviderOption> GetProviders()
        {
            return new List<AIProviderOption>
            {
                new AIProviderOption { Id = "DeepSeek", DisplayName = "DeepSeek", ApiUrl = ApiUrl, ModelName = ModelName },
                new AIProviderOption { Id = "Qwen", DisplayName = "通义千问", ApiUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions", ModelName = "qwen-plus" },
                new AIProviderOption { Id = "Zhipu", DisplayName = "智谱 AI", ApiUrl = "https://open.bigmodel.cn/api/paas/v4/chat/completions", ModelName = "glm-4-flash" },
                new AIProviderOption { Id = "Kimi", DisplayName = "Kimi（月之暗面）", ApiUrl = "https://api.moonshot.cn/v1/chat/completions", ModelName = "moonshot-v1-8k" },
                new AIProviderOption { Id = "OpenAI", DisplayName = "OpenAI", ApiUrl = "https://api.openai.com/v1/chat/completions", ModelName = "gpt-4o-mini" },
                new AIProviderOption { Id = "Custom", DisplayName = "自定义 OpenAI 兼容接口", ApiUrl = "", ModelName = "", IsCustom = true }
            };
        }

        /// <summary>
        /// Example: "qwen" finds the Qwen entry; null or "xyz" matches nothing, because
        /// string.Equals with null is false, and the first preset is returned.
        /// </summary>
        public static AIProviderOption GetProvider(string providerId)
        {
            var providers = GetProviders();
            return providers.Find(delegate(AIProviderOption provider)
            {
                return string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase);
            }) ?? providers[0];
        }

        /// <summary>
        /// After Failure, Success is false and only ErrorMessage is set; after a successful parse,
        /// Success is true and Content holds the trimmed text.
        /// </summary>
        public class AIResponse
        {
            public bool Success { get; set; }
            public string Content { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// 根据用户描述和数据样本，生成 Excel 公式或 VBA 代码（使用内置 DeepSeek 预设）
        /// </summary>
        public static AIResponse Generate(string apiKey, string dataSample, string userDescription, bool generateVBA)
        {
            // BuildUserPrompt inserts this text twice, once in the request line and once in the
            // closing reminder.
            string outputType = generateVBA ? "VBA代码（函数或子过程）" : "Excel公式（以=开头）";
            string systemPrompt = generateVBA
                ? "你是一个Excel VBA专家。请只返回纯VBA代码，不要包含额外解释、markdown代码块标记或注释。" +
                  "代码应该是一个完整的Sub过程或Function函数。"
                : "你是一个Excel公式专家。请只返回纯Excel公式文本（以=开头），不要包含额外解释、不要用引号包裹。" +
                  "如果无法用单个公式完成，请给出最合适的数组公式或组合公式。";

            string userPrompt = BuildUserPrompt(dataSample, userDescription, outputType);
            // Always the built-in endpoint and model, with a 2048-token cap.
            return Chat(apiKey, ApiUrl, ModelName, systemPrompt, userPrompt, 2048);
        }

        /// <summary>
        /// 调用 OpenAI 兼容的 Chat Completions 接口。
        /// Web/.NET Framework 4.8 环境使用 HttpWebRequest，避免依赖 HttpClient 引用程序集。
        /// </summary>
        public static AIResponse Chat(string apiKey, string apiUrl, string modelName, string systemPrompt, string userPrompt, int maxTokens = 4096)
        {
            // The order is system first and then user, which is the order the messages are sent
            // in.
            return Chat(apiKey, apiUrl, modelName, new[]
            {
                new KeyValuePair<string, string>("system", systemPrompt),
                new KeyValuePair<string, string>("user", userPrompt)
            }, maxTokens);
        }

        /// <summary>
        /// 多轮对话版本。消息角色仅支持 system、user、assistant；调用方负责隐私确认与长度控制。
        /// </summary>
        public static AIResponse Chat(string apiKey, string apiUrl, string modelName, IEnumerable<KeyValuePair<string, string>> messages, int maxTokens = 4096)
        {
            // The checks run in this order and each returns a Failure before any network call:
            // key, then an absolute URL, then HTTPS, then the model name.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return Failure("请先填写 API Key。");
            }

            Uri endpoint;
            if (string.IsNullOrWhiteSpace(apiUrl) || !Uri.TryCreate(apiUrl, UriKind.Absolute, out endpoint))
            {
                return Failure("接口地址无效，请填写完整的 Chat Completions 地址。");
            }
            if (endpoint.Scheme != Uri.UriSchemeHttps && !endpoint.IsLoopback)
            {
                return Failure("接口地址必须使用 HTTPS；本机测试接口除外。");
            }
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return Failure("请填写模型名称。");
            }

            try
            {
                var requestMessages = new List<object>();
                // The argument checks sit inside the try, so their exceptions reach the general
                // catch and become a Failure message.
                if (messages == null) throw new ArgumentNullException("messages");
                foreach (var message in messages)
                {
                    // Roles must be lowercase and match exactly, so "User" is rejected. Null
                    // content is rejected, but an empty string is allowed.
                    if ((message.Key != "system" && message.Key != "user" && message.Key != "assistant") || message.Value == null)
                    {
                        throw new ArgumentException("对话消息格式无效。", "messages");
                    }
                    requestMessages.Add(new { role = message.Key, content = message.Value });
                }
                if (requestMessages.Count == 0)
                {
                    throw new ArgumentException("至少需要一条对话消息。", "messages");
                }

                // The anonymous type's property names become the JSON keys. stream = false makes
                // the reply a single JSON body that ParseResponse can read whole.
                var request = new
                {
                    model = modelName.Trim(),
                    messages = requestMessages.ToArray(),
                    temperature = 0.1,
                    max_tokens = maxTokens,
                    stream = false
                };

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string jsonBody = serializer.Serialize(request);
                byte[] bodyBuffer = Encoding.UTF8.GetBytes(jsonBody);

                // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them.
                // The setting applies to the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(apiUrl);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.Headers.Add("Authorization", "Bearer " + apiKey.Trim());
                // This is the UTF-8 byte count, not the character count, so multi-byte Chinese
                // text matches the bytes written below.
                req.ContentLength = bodyBuffer.Length;
                // Timeout covers getting the request stream and the response; ReadWriteTimeout
                // covers reading and writing the streams. Both are 60 seconds.
                req.Timeout = 60000;
                req.ReadWriteTimeout = 60000;
                req.UserAgent = "RENRIFENTools-FinancialAnalysis/1.0";

                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(bodyBuffer, 0, bodyBuffer.Length);
                }

                // A non-success HTTP status makes GetResponse throw a WebException, which is
                // handled below with its error body.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string responseBody = reader.ReadToEnd();
                    return ParseResponse(responseBody);
                }
            }
            catch (WebException wex)
            {
                string errorBody = ReadErrorBody(wex);
                return Failure(ParseErrorMessage(wex, errorBody));
            }
            catch (Exception ex)
            {
                // Catches the argument exceptions above, serializer errors and stream failures.
                return Failure("调用 AI 服务失败：" + ex.Message);
            }
        }

        /// <summary>测试 DeepSeek 预设的 API Key 是否有效</summary>
        public static AIResponse TestConnection(string apiKey)
        {
            // A null sample makes BuildUserPrompt leave out the sample section. The test still
            // uses the formula system prompt and the 2048-token cap.
            return Generate(apiKey, null, "回复一个字：通", false);
        }

        /// <summary>测试当前接口地址、模型和 API Key 是否有效</summary>
        public static AIResponse TestConnection(string apiKey, string apiUrl, string modelName)
        {
            // 32 tokens is enough for the one-character reply asked for.
            return Chat(apiKey, apiUrl, modelName, "你是连接测试助手，只返回用户要求的文字。", "回复一个字：通", 32);
        }

        /// <summary>
        /// Adds in order the request line, the description, the sample (only when it is not null or
        /// empty) and a reminder to return only the output. The sample is appended as given.
        /// </summary>
        private static string BuildUserPrompt(string dataSample, string userDescription, string outputType)
        {
            var sb = new StringBuilder();
            sb.AppendLine("请根据以下要求生成" + outputType + "：");
            sb.AppendLine();
            sb.AppendLine("需求描述：");
            sb.AppendLine(userDescription);

            if (!string.IsNullOrEmpty(dataSample))
            {
                sb.AppendLine();
                sb.AppendLine("数据样本（前20行）：");
                sb.AppendLine(dataSample);
            }

            sb.AppendLine();
            sb.AppendLine("重要：请只返回" + outputType + "本身，不要包含任何解释、markdown标记或额外文字。");
            return sb.ToString();
        }

        /// <summary>
        /// When the target is object, JavaScriptSerializer yields JSON objects as
        /// Dictionary&lt;string, object&gt; and arrays as ArrayList. That is why each level is cast
        /// and checked on the path choices[0].message.content.
        /// </summary>
        private static AIResponse ParseResponse(string json)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                var resp = serializer.Deserialize<Dictionary<string, object>>(json);

                object choicesObj;
                System.Collections.ArrayList choices;
                if (resp == null || !resp.TryGetValue("choices", out choicesObj) ||
                    (choices = choicesObj as System.Collections.ArrayList) == null || choices.Count == 0)
                {
                    return Failure("API 返回空结果或响应格式不兼容，请检查接口地址与模型。");
                }

                Dictionary<string, object> first = choices[0] as Dictionary<string, object>;
                object messageObj;
                if (first == null || !first.TryGetValue("message", out messageObj))
                {
                    return Failure("API 响应格式异常，未找到 message。");
                }

                Dictionary<string, object> message = messageObj as Dictionary<string, object>;
                object contentObj;
                if (message == null || !message.TryGetValue("content", out contentObj))
                {
                    return Failure("API 响应中无内容。");
                }

                // Content that is not a string, such as JSON null, becomes empty and is reported
                // as empty content.
                string result = (contentObj as string)?.Trim() ?? "";
                if (result.Length == 0)
                {
                    return Failure("API 返回了空内容，请重试或更换模型。");
                }

                // 清除可能残留的 markdown 标记。
                if (result.StartsWith("```"))
                {
                    int firstNewline = result.IndexOf('\n');
                    if (firstNewline > 0)
                    {
                        result = result.Substring(firstNewline + 1);
                    }
                    if (result.EndsWith("```"))
                    {
                        result = result.Substring(0, result.Length - 3).Trim();
                    }
                }

                return new AIResponse
                {
                    Success = true,
                    Content = result
                };
            }
            catch (Exception ex)
            {
                return Failure("解析 API 响应失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty string when there is no response, for example after a DNS failure, or
        /// when reading fails. It never throws.
        /// </summary>
        private static string ReadErrorBody(WebException ex)
        {
            try
            {
                using (Stream s = ex.Response?.GetResponseStream())
                {
                    if (s == null) return "";
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    {
                        return r.ReadToEnd();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Order of priority: 401 or 403, then 429, then the error.message field of a JSON body,
        /// then a message by WebException status. Example: a 400 reply with
        /// {"error":{"message":"x"}} gives the API error text ending in x. A 500 reply with no body
        /// falls through to the ProtocolError message.
        /// </summary>
        private static string ParseErrorMessage(WebException ex, string responseBody)
        {
            HttpWebResponse httpResp = ex.Response as HttpWebResponse;
            if (httpResp != null)
            {
                int code = (int)httpResp.StatusCode;
                if (code == 401 || code == 403)
                {
                    return "API Key 无效或没有访问权限（HTTP " + code + "），请检查密钥和账户权限。";
                }
                if (code == 429)
                {
                    return "请求过于频繁或账户额度不足（HTTP 429），请检查额度后重试。";
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(responseBody))
                {
                    var serializer = new JavaScriptSerializer();
                    var err = serializer.Deserialize<Dictionary<string, object>>(responseBody);
                    object errObj;
                    if (err != null && err.TryGetValue("error", out errObj))
                    {
                        Dictionary<string, object> errDict = errObj as Dictionary<string, object>;
                        object msgObj;
                        if (errDict != null && errDict.TryGetValue("message", out msgObj))
                        {
                            // A message value that is not a string gets the generic unknown-error
                            // text.
                            return "API 错误：" + (msgObj as string ?? "未知错误");
                        }
                    }
                }
            }
            catch
            {
                // 忽略解析错误，走网络错误分支。
            }

            switch (ex.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.NameResolutionFailure:
                    return "无法连接到 AI 服务，请检查网络和接口地址。";
                case WebExceptionStatus.ProtocolError:
                    return "API 请求被拒绝，请检查接口地址、模型名称和账户额度。";
                case WebExceptionStatus.Timeout:
                    return "请求超时，请检查网络、接口地址后重试。";
            }

            // ex.Status is printed as its enum name, for example SecureChannelFailure.
            return "网络请求失败（" + ex.Status + "），请检查网络后重试。";
        }

        private static AIResponse Failure(string message)
        {
            return new AIResponse { Success = false, ErrorMessage = message };
        }
    }
}
