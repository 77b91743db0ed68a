/*
 * Translates text through an HTTP GET translation endpoint, whose address can be replaced by the
 * SCREENLINGO_TRANSLATE_URL environment variable, and returns the result with the detected source
 * language. SplitText cuts long text into chunks of up to 900 characters, each non-blank chunk is
 * sent trimmed, and Parse reads each JSON reply. One linked deadline covers all chunks together.
 * Timeouts, network failures and unreadable replies become UserError, while cancellation by the
 * caller passes through unchanged.
 */
using System.Net.Http; using System.Text.Json;
namespace ScreenLingo;
public sealed class GoogleTranslation : ITranslationService, IDisposable{
    readonly HttpClient http;readonly TimeSpan timeout;
    /// <summary>
    /// HttpClient's own timeout is switched off, so the linked deadline (15 seconds by default) is
    /// the only time limit, and it spans the whole multi-chunk translation.
    /// </summary>
    public GoogleTranslation(HttpMessageHandler? handler=null,TimeSpan? timeout=null){http=handler is null?new():new(handler);http.Timeout=Timeout.InfiniteTimeSpan;this.timeout=timeout??TimeSpan.FromSeconds(15);http.DefaultRequestHeaders.UserAgent.ParseAdd("ScreenLingo/1.0");}
    public async Task<Translation> TranslateAsync(string text,string source,string target,CancellationToken token){
        if(string.IsNullOrWhiteSpace(text))throw new UserError("번역할 글자가 없습니다.");
        // When source and target are the same non-auto code, the text comes back unchanged and no
        // request is made.
        if(source==target && source!="auto")return new(text,source);
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(timeout);
        try{
            var output=new System.Text.StringBuilder();var detected=source;
            foreach(var part in SplitText(text)){
                deadline.Token.ThrowIfCancellationRequested();
                // Blank parts are copied as they are. For other parts, only the trimmed text is
                // sent, and the stripped edges are put back around the translation, so "  Hi\n"
                // sends "Hi" and keeps "  " and "\n".
                if(string.IsNullOrWhiteSpace(part)){output.Append(part);continue;}
                var request=part.Trim();var leading=part[..(part.Length-part.TrimStart().Length)];var trailing=part[part.TrimEnd().Length..];
                var url=(Environment.GetEnvironmentVariable("SCREENLINGO_TRANSLATE_URL")??"https://translate.googleapis.com/translate_a/single")+"?client=dict-chrome-ex&dt=t&sl="+Uri.EscapeDataString(source)+"&tl="+Uri.EscapeDataString(target)+"&q="+Uri.EscapeDataString(request);
                using var response=await http.GetAsync(url,deadline.Token).ConfigureAwait(false);
                if(response.StatusCode==System.Net.HttpStatusCode.Forbidden||response.StatusCode==(System.Net.HttpStatusCode)429)throw new UserError("무료 번역 서비스가 요청을 제한했습니다. 잠시 후 ‘다시 시도’를 눌러 주세요.");
                if(!response.IsSuccessStatusCode)throw new UserError($"번역 서비스 오류 ({(int)response.StatusCode}). 잠시 후 다시 시도해 주세요.");
                var json=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var result=Parse(json);output.Append(leading).Append(result.Text).Append(trailing);
                // Only the first translated chunk's reported language is kept, because detected
                // stops being "auto" after it is set.
                if(detected=="auto")detected=result.DetectedLanguage;
            }
            if(source=="auto"){
                var hint=Language.ScriptHint(text);
                if(hint is not null){
                    // A hint starting with "zh" accepts any detected zh code or "ja". Any other
                    // hint must match exactly, or the hint replaces the detected language.
                    bool agrees=hint.StartsWith("zh")?detected.StartsWith("zh")||detected=="ja":detected==hint;
                    if(!agrees)detected=hint;
                }
            }
            return new(output.ToString(),detected);
        }catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new UserError("번역 요청이 15초 안에 완료되지 않았습니다. 연결을 확인하고 다시 시도해 주세요.");}
        catch(HttpRequestException){throw new UserError("인터넷에 연결할 수 없습니다. 연결을 확인하고 ‘다시 시도’를 눌러 주세요.");}
        catch(JsonException){throw new UserError("번역 서비스의 응답을 읽을 수 없습니다. 서비스가 변경되었거나 일시적으로 사용할 수 없습니다.");}
    }
    internal static Translation Parse(string json){
        using var document=JsonDocument.Parse(json);var root=document.RootElement;
        // The reply must be an array with at least three items whose first item is an array. Each
        // segment's first string is a piece of the translation, and item [2] is the detected
        // language.
        if(root.ValueKind!=JsonValueKind.Array||root.GetArrayLength()<3||root[0].ValueKind!=JsonValueKind.Array)throw new JsonException();
        var builder=new System.Text.StringBuilder();
        foreach(var part in root[0].EnumerateArray())
            if(part.ValueKind==JsonValueKind.Array&&part.GetArrayLength()>0&&part[0].ValueKind==JsonValueKind.String)builder.Append(part[0].GetString());
        // An empty translation counts as an unreadable reply.
        if(builder.Length==0)throw new JsonException();
        return new(builder.ToString(),root[2].ValueKind==JsonValueKind.String?root[2].GetString()!:"알 수 없음");
    }
    internal static List<string> SplitText(string text,int limit=900){
        var result=new List<string>();
        while(text.Length>limit){
            int cut=limit;
            // A cut goes right after a newline or sentence mark found at index limit/3 or later,
            // searching backward from the end. For example, with limit 900 and a '.' at index 700,
            // the first chunk has 701 characters.
            for(int i=limit-1;i>=limit/3;i--){
                char c=text[i];
                if(c=='\n'||c=='.'||c=='!'||c=='?'||c=='。'||c=='！'||c=='？'){cut=i+1;break;}
            }
            // If there is no such mark, the last whitespace at index limit/2 or later is used, and
            // if there is none, the cut is made at exactly limit.
            if(cut==limit)for(int i=limit-1;i>=limit/2;i--)if(char.IsWhiteSpace(text[i])){cut=i+1;break;}
            // This backs up by one so a surrogate pair is never split. text[cut] exists because
            // text is longer than limit.
            if(char.IsHighSurrogate(text[cut-1])&&char.IsLowSurrogate(text[cut]))cut--;
            result.Add(text[..cut]);
            text=text[cut..];
        }
        // The remainder is at most limit long, and empty input gives an empty list.
        if(text.Length>0)result.Add(text);
        return result;
    }
    public void Dispose()=>http.Dispose();
}
