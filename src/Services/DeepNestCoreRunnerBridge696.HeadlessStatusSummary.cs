/*
 * Reads one headless status JSON file from a core folder and flattens a large set of its fields
 * into a single comma-separated "key=value" line for display. The method first picks which status
 * file to read, trying a preferred file name and then a fixed list of fallback names. It then
 * pulls each field out of the raw JSON text through the partial class's extraction helpers, caps
 * long trace and error strings at per-field lengths, and concatenates everything with placeholders
 * for blank values. Exceptions inside the method are caught and turned into a short "read-error"
 * status, so callers always get a string.
 */
using System;

namespace PriveVia.Services;

internal static partial class DeepNestCoreRunnerBridge696
{
    /// <summary>
    /// Returns the summary line, or one of three short markers: "status-json=missing-core-folder",
    /// "status-json=missing", or "status-json=read-error:&lt;ExceptionType&gt;". It has no side
    /// effects beyond reading files. Every output field is built from strings, and no value is
    /// parsed as a number or boolean here except through the helper calls, so the summary shows
    /// whatever text the JSON held after cleaning and truncation.
    /// </summary>
    private static string BuildHeadlessVisibleSummary711E(string coreFolder)
    {
        // The whole body sits in one try block. Any exception from the file system, from the
        // extraction helpers or from string handling ends up in the single catch at the bottom,
        // which reports only the exception type name.
        try
        {
            // A null, blank or nonexistent folder returns at once, before any path is combined.
            // Without this check, Path.Combine would be given a null or whitespace base, and the
            // later File.Exists calls would test paths that cannot be in the intended folder.
            if (string.IsNullOrWhiteSpace(coreFolder) || !System.IO.Directory.Exists(coreFolder))
                return "status-json=missing-core-folder";

            // The first choice is tried on its own. The fallbacks below are consulted only when
            // this exact file is absent, so if several status files exist side by side, this one
            // wins.
            string statusPath = System.IO.Path.Combine(coreFolder, "deepnest-headless-status_PATCH752.json");
            // Fallback selection happens only inside this branch. If none of the three fallbacks
            // exists either, statusPath keeps pointing at the missing preferred file, and the
            // Exists check that follows reports "missing".
            if (!System.IO.File.Exists(statusPath))
            {
                // The three fallback paths are built up front even though at most one of them is
                // used. That keeps the priority chain below to three plain comparisons.
                string status714 = System.IO.Path.Combine(coreFolder, "deepnest-headless-status_PATCH714.json");
                string status720 = System.IO.Path.Combine(coreFolder, "deepnest-headless-status_PATCH720.json");
                string status711 = System.IO.Path.Combine(coreFolder, "deepnest-headless-status_PATCH711.json");
                // The fallback priority is the order of this if/else chain: 714 first, then 720,
                // then 711. It is not numeric order. For example, if only the 720 and 711 files
                // exist, the 720 file is read.
                if (System.IO.File.Exists(status714)) statusPath = status714;
                else if (System.IO.File.Exists(status720)) statusPath = status720;
                else if (System.IO.File.Exists(status711)) statusPath = status711;
            }

            // This is the second existence check. It catches the case where neither the preferred
            // file nor any fallback was found, because statusPath still holds the preferred path
            // from above.
            if (!System.IO.File.Exists(statusPath))
                return "status-json=missing";

            // The file is read whole as UTF-8 text. Every later lookup searches this same string,
            // and no JSON parser builds a tree here. If the file disappears or is locked between
            // the Exists check and this read, the resulting IO exception goes to the catch block.
            string json = System.IO.File.ReadAllText(statusPath, System.Text.Encoding.UTF8);
            // Only the file name goes into the summary, not the folder. That makes it visible
            // which of the candidate files was actually chosen, without exposing the full path.
            string statusName = System.IO.Path.GetFileName(statusPath);
            // Boolean-style fields go through JsonBoolYesNo on the raw extracted value. The string
            // it returns is printed as is. For most of these fields the final concatenation also
            // checks for blank and prints "-" instead.
            string svgnestLoaded = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "svgnestLoaded"));
            string deepnestLoaded = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "deepnestLoaded"));
            // Count and plain-value fields follow a two-step pattern. ExtractJsonValueRaw711E
            // pulls the raw text for the key, and CleanJsonRaw711E normalizes it. The result is
            // kept as a string, so a missing key simply yields whatever the helpers return for it,
            // and the blank checks later decide the placeholder.
            string loadedCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "loadedCount"));
            string errorCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "errorCount"));
            // The piece count is printed twice. It appears once as "pieces=" and once as the
            // denominator of "real-placement-count". Unlike most fields it is never replaced by a
            // placeholder, so a blank value leaves those spots empty; for example,
            // "real-placement-count=3/".
            string pieces = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "piecesConverted"));
            // The bin width is printed under the key "bin-width-mm", and no unit conversion
            // happens here. Whatever text CleanJsonRaw711E returns is copied straight into the
            // summary.
            string binWidth = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "effectiveBinWidth"));
            string validBounds = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "validBounds"));
            string invalidBounds = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "invalidBounds"));
            // The number of init attempts goes out without a blank placeholder. It sits next to
            // the literal "first-cycle=attempted" in the output, and that literal is written
            // regardless of any JSON value.
            string initAttempts = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "initAttemptCount"));
            // These four shim flags are printed with no blank fallback, so whatever JsonBoolYesNo
            // returns, including an empty string, lands directly after their keys.
            string matrixShim = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "matrixShim"));
            string matrixIdentityShim = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "matrixIdentityShim"));
            string matrixCalcShim = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "matrixCalcShim"));
            string pathSegListShim = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "pathSegListShim"));
            // From here on, most fields are wrapped in a blank check at output time. Counts fall
            // back to "0" and descriptive text falls back to "-", so a blank field stays visible
            // in the output.
            string placementWorkerLoaded = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "placementWorkerLoaded"));
            string placementWorkerType = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "placementWorkerType"));
            string parallelLoaded = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "parallelLoaded"));
            string parallelType = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelType"));
            // The three force-shim flags and their error come from keys that carry a 712X suffix.
            // They print as "parallel-force", "parallel-before-shim", "parallel-after-shim" and
            // "parallel-force-error", each with "-" when blank.
            string parallelForce = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "parallelForceShim712XForced"));
            string parallelBefore = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "parallelForceShim712XBeforeShim"));
            string parallelAfter = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "parallelForceShim712XAfterShim"));
            string parallelForceError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelForceShim712XError"));
            // The parallel map counters are printed in pairs. Callback type and name appear as
            // "type:name". The last started index and last returned index appear as
            // "last/lastReturn". The last and max durations appear as "lastMs/maxMs", where a
            // blank side shows "-" or "0" on its own.
            string parallelRequire = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelRequireCalls"));
            string parallelMap = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapCalls"));
            string parallelMapCallback = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapCallbackType"));
            string parallelMapCallbackName = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapCallbackName"));
            // The data length, started count and returned count each fall back to "0" when blank.
            // Comparing started with returned in the output shows how many items began but did not
            // come back; for example, 12 started and 9 returned.
            string parallelMapData = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapDataLength"));
            string parallelMapStarted = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapItemsStarted"));
            string parallelMapReturned = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapItemsReturned"));
            string parallelMapLast = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapLastIndex"));
            string parallelMapLastReturn = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapLastReturnIndex"));
            // This field uses ExtractJsonString instead of the raw-plus-clean pair, as do the
            // other string-valued trace fields below. The summary relies only on the result being
            // a string that can be blank-checked and truncated.
            string parallelMapLastItem = ExtractJsonString(json, "parallelMapLastItem");
            // This is the truncation rule used throughout. A non-blank value longer than the cap
            // keeps only its first N characters, and the null/whitespace test runs first so that
            // .Length is never read on null. The comparison is strictly greater-than, so a
            // 140-character value is kept whole, while a 300-character one becomes its first 140.
            if (!string.IsNullOrWhiteSpace(parallelMapLastItem) && parallelMapLastItem.Length > 140)
                parallelMapLastItem = parallelMapLastItem.Substring(0, 140);
            string parallelMapLastMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapLastMs"));
            string parallelMapMaxMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapMaxMs"));
            // The trace caps differ per field: 140, 160, 180, 220, 260, 700, 900 or 1200
            // characters. The cap applies to each field separately, so the total summary length is
            // the sum of all fields and has no overall limit.
            string parallelMapItemTraceText = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapItemTraceText"));
            if (!string.IsNullOrWhiteSpace(parallelMapItemTraceText) && parallelMapItemTraceText.Length > 160)
                parallelMapItemTraceText = parallelMapItemTraceText.Substring(0, 160);
            string parallelMapReturnTraceText = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelMapReturnTraceText"));
            if (!string.IsNullOrWhiteSpace(parallelMapReturnTraceText) && parallelMapReturnTraceText.Length > 160)
                parallelMapReturnTraceText = parallelMapReturnTraceText.Substring(0, 160);
            // The return-shape trace has a key fallback. If the first key gives a blank string,
            // the second key is tried, and the 180-character cap applies to whichever value was
            // kept.
            string parallelMapReturnShapeTrace = ExtractJsonString(json, "parallelMapReturnShapeTrace736");
            // The fallback runs only on blank, not on a missing file or error, because at this
            // point the JSON text is already in memory and only the lookup result is tested.
            if (string.IsNullOrWhiteSpace(parallelMapReturnShapeTrace))
                parallelMapReturnShapeTrace = ExtractJsonString(json, "parallelMapLastReturnShape736");
            if (!string.IsNullOrWhiteSpace(parallelMapReturnShapeTrace) && parallelMapReturnShapeTrace.Length > 180)
                parallelMapReturnShapeTrace = parallelMapReturnShapeTrace.Substring(0, 180);
            // Despite the variable name, this reads the lastParallelMapObjectShape736 key. It
            // appears in the output as "placement-map-object", capped at 160 characters.
            string placementMapObjectShapeTrace = ExtractJsonString(json, "lastParallelMapObjectShape736");
            if (!string.IsNullOrWhiteSpace(placementMapObjectShapeTrace) && placementMapObjectShapeTrace.Length > 160)
                placementMapObjectShapeTrace = placementMapObjectShapeTrace.Substring(0, 160);
            // The placement count of the last map object prints as "placement-map-pcount", with
            // "0" when blank.
            string placementMapObjectPlacementCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "lastParallelMapObjectPlacementCount736"));
            // The then, env and env-self call counters and the env keys text print with "-" when
            // blank, not "0", even though three of them are counts.
            string parallelThen = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelThenCalls"));
            string parallelEnv = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelEnvCalls"));
            string parallelEnvSelf = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelEnvSelfCalls"));
            string parallelEnvKeys = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelEnvKeysText"));
            // The wrapper flag is kept as a cleaned raw string instead of going through
            // JsonBoolYesNo. At output time it goes through IsJsonTrue711E and renders as "si" or
            // "no", so a blank or missing value prints "no" as long as IsJsonTrue711E treats it as
            // not true.
            string placementWorkerEnvSelfWrapper = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "placementWorkerEnvSelfDirectWrapperInstalled"));
            // The call count and persistent-set value for the env-self wrapper print with "0" when
            // blank.
            string placementWorkerEnvSelfCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "placementWorkerEnvSelfDirectCalls"));
            string placementWorkerEnvSelfPersistent = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "placementWorkerEnvSelfPersistentSet"));
            string placementWorkerEnvSelfError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "placementWorkerEnvSelfDirectError"));
            // The error text is cut to 120 characters, the cap shared by most error fields here.
            if (!string.IsNullOrWhiteSpace(placementWorkerEnvSelfError) && placementWorkerEnvSelfError.Length > 120)
                placementWorkerEnvSelfError = placementWorkerEnvSelfError.Substring(0, 120);
            // The NFP probe, NFP alias and IFP repair strings each allow 220 characters. The IFP
            // exact audit below allows 260.
            string placementNfpProbe738 = ExtractJsonString(json, "placementNfpProbe738");
            if (!string.IsNullOrWhiteSpace(placementNfpProbe738) && placementNfpProbe738.Length > 220)
                placementNfpProbe738 = placementNfpProbe738.Substring(0, 220);
            string placementNfpAlias738 = ExtractJsonString(json, "placementNfpAlias738");
            if (!string.IsNullOrWhiteSpace(placementNfpAlias738) && placementNfpAlias738.Length > 220)
                placementNfpAlias738 = placementNfpAlias738.Substring(0, 220);
            string placementIfpRepair739 = ExtractJsonString(json, "placementIfpRepair739");
            if (!string.IsNullOrWhiteSpace(placementIfpRepair739) && placementIfpRepair739.Length > 220)
                placementIfpRepair739 = placementIfpRepair739.Substring(0, 220);
            string placementIfpExactAudit757 = ExtractJsonString(json, "placementIfpExactAudit757");
            if (!string.IsNullOrWhiteSpace(placementIfpExactAudit757) && placementIfpExactAudit757.Length > 260)
                placementIfpExactAudit757 = placementIfpExactAudit757.Substring(0, 260);
            // The native no-fit source has the smallest cap in the method, 80 characters. It
            // prints as "native-nofit-source".
            string nativeNoFitSource751 = ExtractJsonString(json, "nativeNoFitSource751");
            if (!string.IsNullOrWhiteSpace(nativeNoFitSource751) && nativeNoFitSource751.Length > 80)
                nativeNoFitSource751 = nativeNoFitSource751.Substring(0, 80);
            // The host required-function install trace is capped at 180 characters and printed as
            // "host-required-fns".
            string hostRequiredInstall752 = ExtractJsonString(json, "hostRequiredFunctionInstall752");
            if (!string.IsNullOrWhiteSpace(hostRequiredInstall752) && hostRequiredInstall752.Length > 180)
                hostRequiredInstall752 = hostRequiredInstall752.Substring(0, 180);
            // The result-after-probe string is capped at 160 characters and printed as
            // "placement-result-after".
            string placementResultAfter738 = ExtractJsonString(json, "placementResultAfterProbe738");
            if (!string.IsNullOrWhiteSpace(placementResultAfter738) && placementResultAfter738.Length > 160)
                placementResultAfter738 = placementResultAfter738.Substring(0, 160);
            // The hard-bin worker string allows 260 characters and prints as
            // "placement-worker-hard-bin".
            string placementWorkerHardBin768 = ExtractJsonString(json, "placementWorkerHardBin768");
            if (!string.IsNullOrWhiteSpace(placementWorkerHardBin768) && placementWorkerHardBin768.Length > 260)
                placementWorkerHardBin768 = placementWorkerHardBin768.Substring(0, 260);
            // The locked-decision trace has the largest cap here, 1200 characters. It prints under
            // the key "locked-decision-807", which keeps the key's numeric suffix, unlike most
            // output keys.
            string lockedDecisionTrace = ExtractJsonString(json, "lockedDecision807");
            if (!string.IsNullOrWhiteSpace(lockedDecisionTrace) && lockedDecisionTrace.Length > 1200)
                lockedDecisionTrace = lockedDecisionTrace.Substring(0, 1200);
            // parallelLastError is printed twice, once as "parallel-error" and again later as
            // "parallel-last-error". Both carry the same value truncated to 120 characters.
            string parallelLastError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelLastError"));
            if (!string.IsNullOrWhiteSpace(parallelLastError) && parallelLastError.Length > 120)
                parallelLastError = parallelLastError.Substring(0, 120);
            // The API kind and the parse flag print with no blank fallback. The parse error gets
            // "-" and a 160-character cap.
            string api = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "apiKind"));
            string parseOk = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "parseOk"));
            string parseError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parseError"));
            if (!string.IsNullOrWhiteSpace(parseError) && parseError.Length > 160)
                parseError = parseError.Substring(0, 160);
            // The bin-set flag, the first-real-cycle flag, the real-call count, the
            // timer-installed flag and the tick count all print with no blank placeholder.
            string binSet = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "binSet"));
            string started = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "firstRealCycleStarted"));
            string calls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realFunctionCalls"));
            string syncTimerInstalled = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "syncTimerInstalled"));
            string syncTimerTicks = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "syncTimerTicks"));
            // The timer callback types print as "timer-cb", with "-" when blank.
            string syncTimerTypes = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "timerCallbackTypes"));
            // The tick trace is capped at 140 characters and appears late in the output as
            // "tick-trace", not next to the other timer fields.
            string tickTrace = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "tickTraceText"));
            if (!string.IsNullOrWhiteSpace(tickTrace) && tickTrace.Length > 140)
                tickTrace = tickTrace.Substring(0, 140);
            // The number of launch-worker calls prints with no placeholder. The error text gets
            // "-" and a 120-character cap.
            string launchWorkerCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "launchWorkerCalls"));
            string launchWorkerError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "launchWorkerErrorText"));
            if (!string.IsNullOrWhiteSpace(launchWorkerError) && launchWorkerError.Length > 120)
                launchWorkerError = launchWorkerError.Substring(0, 120);
            // The parsed SVG child and path counts print "-" when blank rather than "0".
            string parsedSvgChildren = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parsedSvgChildCount"));
            string parsedSvgPaths = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parsedSvgPathCount"));
            // For getParts, the call count falls back to "0", while the last input and output
            // counts fall back to "-". The point-stats strings come from ExtractJsonString and are
            // not truncated.
            string getPartsCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPartsCalls"));
            string getPartsIn = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPartsLastInputCount"));
            string getPartsOut = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPartsLastOutputCount"));
            string getPartsStats = ExtractJsonString(json, "getPartsLastOutputPointStats");
            // The fallback-used flag prints with no blank placeholder. The simplified flag below
            // falls back to the literal "no".
            string getPartsFallback = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "getPartsFallbackUsed"));
            string getPartsFallbackCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPartsFallbackCount"));
            string getPartsFallbackStats = ExtractJsonString(json, "getPartsFallbackPointStats");
            string getPartsFallbackSimplified = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "getPartsFallbackSimplified"));
            // The simplify max and changed counts print as "simplify-max" and "simplify-changed",
            // each "0" when blank. The original point stats print as "simplify-orig".
            string getPartsFallbackSimplifyMax = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPartsFallbackSimplifyMax"));
            string getPartsFallbackSimplifyChanged = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPartsFallbackSimplifyChanged"));
            string getPartsFallbackOriginalStats = ExtractJsonString(json, "getPartsFallbackOriginalPointStats");
            // The fallback reason is read as a string and capped at 120 characters.
            string getPartsFallbackReason = ExtractJsonString(json, "getPartsFallbackReason");
            if (!string.IsNullOrWhiteSpace(getPartsFallbackReason) && getPartsFallbackReason.Length > 120)
                getPartsFallbackReason = getPartsFallbackReason.Substring(0, 120);
            // The attempted and used flags print together as "native-clean=attempted/used". The
            // ok, fail, stats, mode and reason follow as sub-keys joined by "," without a space,
            // such as ",ok=2,fail=0".
            string nativeCleanAttempt = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "nativeCleanAttempted735"));
            string nativeCleanUsed = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "nativeCleanUsed735"));
            string nativeCleanOk = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "nativeCleanOk735"));
            string nativeCleanFail = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "nativeCleanFail735"));
            // The native-clean variant prints under the sub-key "mode", not "variant". It is
            // capped at 120 characters.
            string nativeCleanVariant = ExtractJsonString(json, "nativeCleanVariant735");
            if (!string.IsNullOrWhiteSpace(nativeCleanVariant) && nativeCleanVariant.Length > 120)
                nativeCleanVariant = nativeCleanVariant.Substring(0, 120);
            // The native-clean stats are not truncated. The reason that follows is capped at 120
            // characters.
            string nativeCleanStats = ExtractJsonString(json, "nativeCleanStats735");
            string nativeCleanReason = ExtractJsonString(json, "nativeCleanReason735");
            if (!string.IsNullOrWhiteSpace(nativeCleanReason) && nativeCleanReason.Length > 120)
                nativeCleanReason = nativeCleanReason.Substring(0, 120);
            // The source-id alignment is capped at 120 characters and its samples at 160. The
            // samples follow as a space-free ",source-id-samples=" sub-key.
            string sourceIdAlignment = ExtractJsonString(json, "sourceIdAlignment737");
            if (!string.IsNullOrWhiteSpace(sourceIdAlignment) && sourceIdAlignment.Length > 120)
                sourceIdAlignment = sourceIdAlignment.Substring(0, 120);
            string sourceIdSamples = ExtractJsonString(json, "sourceIdAlignmentSamplesText737");
            if (!string.IsNullOrWhiteSpace(sourceIdSamples) && sourceIdSamples.Length > 160)
                sourceIdSamples = sourceIdSamples.Substring(0, 160);
            // The polygonify and cleanPolygon figures print as ok/calls, with the success count
            // first. For example, 7 ok out of 9 calls prints "polygonify=7/9". The null counts
            // print separately.
            string polygonifyCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "polygonifyCalls"));
            string polygonifyOk = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "polygonifyOk"));
            string polygonifyNull = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "polygonifyNull"));
            // The last polygonify point count prints "-" when blank.
            string polygonifyLastPoints = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "polygonifyLastPoints"));
            string cleanPolygonCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "cleanPolygonCalls"));
            string cleanPolygonOk = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "cleanPolygonOk"));
            string cleanPolygonNull = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "cleanPolygonNull"));
            // The launch-worker tree count, tree stats, bin point count and bin bounds describe
            // the arguments passed to the worker launch. The stats and bounds strings are not
            // truncated.
            string launchWorkerArgTreeCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "launchWorkerArgTreeCount"));
            string launchWorkerArgTreeStats = ExtractJsonString(json, "launchWorkerArgTreePointStats");
            string launchWorkerArgBinPoints = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "launchWorkerArgBinPoints"));
            string launchWorkerArgBinBounds = ExtractJsonString(json, "launchWorkerArgBinBounds");
            // The constructs count prints as "parallel-constructs", with "0" when blank.
            string parallelConstructs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelConstructs"));
            // The shared-state flag is not passed through JsonBoolYesNo. At output it is compared
            // case-insensitively with the literal "true", so "TRUE" prints "si" while "1" or a
            // blank value prints "no".
            string parallelSharedStateLinked = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelSharedStateLinked"));
            // The last data type prints as "parallel-last-data", with "-" when blank.
            string parallelLastDataType = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelLastDataType"));
            // Pool fields come from keys with a 720 suffix. Used and available are booleans, while
            // the requested count, worker count, item count, returned items and elapsed time are
            // cleaned raw strings.
            string parallelWorkerPoolUsed = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "parallelWorkerPoolUsed720"));
            string parallelWorkerPoolAvailable = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "parallelWorkerPoolAvailable720"));
            string parallelWorkerPoolRequested = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolRequested720"));
            // The worker count prints as "workers/requested", and the returned items as
            // "returned/itemCount". The item count is also the denominator of
            // "parallel-worker-progress", so one blank item count shows "0" in both places.
            string parallelWorkerPoolWorkerCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolWorkerCount720"));
            string parallelWorkerPoolItemCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolItemCount720"));
            string parallelWorkerPoolReturnedItems = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolReturnedItems720"));
            string parallelWorkerPoolElapsedMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolElapsedMs720"));
            // The pool error is capped at 120 characters.
            string parallelWorkerPoolError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolError720"));
            if (!string.IsNullOrWhiteSpace(parallelWorkerPoolError) && parallelWorkerPoolError.Length > 120)
                parallelWorkerPoolError = parallelWorkerPoolError.Substring(0, 120);
            // The pool mode comes from a key with a 722 suffix and is not truncated. The
            // done-items and next-index counts print with "0" when blank.
            string parallelWorkerPoolMode = ExtractJsonString(json, "parallelWorkerPoolMode722");
            string parallelWorkerPoolDoneItems = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolDoneItems722"));
            string parallelWorkerPoolNextIndex = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolNextIndex722"));
            // The progress trace is capped at 160 characters. The boot trace below, from a key
            // with a 723 suffix, allows 220.
            string parallelWorkerPoolProgressTrace = ExtractJsonString(json, "parallelWorkerPoolProgressTrace722");
            if (!string.IsNullOrWhiteSpace(parallelWorkerPoolProgressTrace) && parallelWorkerPoolProgressTrace.Length > 160)
                parallelWorkerPoolProgressTrace = parallelWorkerPoolProgressTrace.Substring(0, 160);
            string parallelWorkerPoolBootTrace = ExtractJsonString(json, "parallelWorkerPoolBootTrace723");
            if (!string.IsNullOrWhiteSpace(parallelWorkerPoolBootTrace) && parallelWorkerPoolBootTrace.Length > 220)
                parallelWorkerPoolBootTrace = parallelWorkerPoolBootTrace.Substring(0, 220);
            // The known-function list is capped at 180 characters and printed as
            // "parallel-worker-fns".
            string parallelWorkerPoolKnownFunctions = ExtractJsonString(json, "parallelWorkerPoolKnownFunctions723");
            if (!string.IsNullOrWhiteSpace(parallelWorkerPoolKnownFunctions) && parallelWorkerPoolKnownFunctions.Length > 180)
                parallelWorkerPoolKnownFunctions = parallelWorkerPoolKnownFunctions.Substring(0, 180);
            // The pool event error is capped at 120 characters and printed as
            // "parallel-worker-event-error".
            string parallelWorkerPoolEventError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelWorkerPoolEventError723"));
            if (!string.IsNullOrWhiteSpace(parallelWorkerPoolEventError) && parallelWorkerPoolEventError.Length > 120)
                parallelWorkerPoolEventError = parallelWorkerPoolEventError.Substring(0, 120);
            // The spawn count prints as "parallel-spawn", with "0" when blank.
            string parallelSpawn = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "parallelSpawnCalls"));
            // The progress and display event counts print with no placeholder. The no-arg,
            // with-arg, useful, empty-array and non-empty-array display counts each fall back to
            // "0".
            string progressEventCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "progressEventCount"));
            string displayEventCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayEventCount"));
            string displayNoArg = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayNoArgCount"));
            string displayWithArg = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayWithArgCount"));
            string displayUseful = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayUsefulCount"));
            string displayEmptyArray = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayEmptyArrayCount"));
            string displayNonEmptyArray = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayNonEmptyArrayCount"));
            // The useful-display trace is capped at 180 characters, and the argc trace below at
            // 120.
            string displayUsefulTrace = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayUsefulTraceText"));
            if (!string.IsNullOrWhiteSpace(displayUsefulTrace) && displayUsefulTrace.Length > 180)
                displayUsefulTrace = displayUsefulTrace.Substring(0, 180);
            string displayArgcTrace = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayArgcTraceText"));
            if (!string.IsNullOrWhiteSpace(displayArgcTrace) && displayArgcTrace.Length > 120)
                displayArgcTrace = displayArgcTrace.Substring(0, 120);
            // The complete and SVG-written flags print with no blank placeholder.
            // "real-placement-count" shows count/pieces, and the raw, unique-id, unplaced and
            // fitness values follow.
            string realPlacementComplete = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "realPlacementComplete"));
            string realPlacementSvgWritten = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "realPlacementSvgWritten"));
            string realPlacementCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementCount"));
            string realPlacementRawCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementRawCount"));
            string realPlacementUniqueIds = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementUniqueIds"));
            string realPlacementUnplaced = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementUnplaced"));
            string realPlacementFitness = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFitness"));
            // Only the file name of the output path goes into the summary. For example, a full
            // path ending in "run.svg" prints as "run.svg", and a blank path prints "-".
            string realPlacementOutput = ExtractJsonString(json, "realPlacementOutput");
            string realPlacementOutputName = string.IsNullOrWhiteSpace(realPlacementOutput) ? "-" : System.IO.Path.GetFileName(realPlacementOutput);
            // The mode string prints as "real-placement-mode", with "-" when blank.
            string realPlacementModeClean = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementMode"));
            // The display counts for SVG, group, path and node elements each fall back to "0". The
            // node tag list comes from ExtractJsonString, is not truncated, and falls back to "-".
            string realPlacementDisplaySvgCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementDisplaySvgCount"));
            string realPlacementDisplayGroupCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementDisplayGroupCount"));
            string realPlacementDisplayPathCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementDisplayPathCount"));
            string realPlacementDisplayNodeCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementDisplayNodeCount"));
            string realPlacementDisplayNodeTags = ExtractJsonString(json, "realPlacementDisplayNodeTags");
            // The flat-import counts (paths, mapped, output paths, empty d, display records, order
            // fallback, readback paths and bytes) each print with "0" when blank.
            string realPlacementFlatImportPathCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportPathCount"));
            string realPlacementFlatImportMappedCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportMappedCount"));
            string realPlacementFlatImportOutputPathCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportOutputPathCount"));
            string realPlacementFlatImportEmptyDCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportEmptyDCount"));
            string realPlacementFlatImportDisplayRecordCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportDisplayRecordCount"));
            string realPlacementFlatImportOrderFallbackCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportOrderFallbackCount"));
            string realPlacementFlatImportReadbackPathCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportReadbackPathCount"));
            string realPlacementFlatImportReadbackBytes = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportReadbackBytes"));
            // The baked order and envelope print "-" when blank. The baked dx, dy, total area and
            // score print "0", so a missing offset reads the same as a zero offset.
            string realPlacementFlatImportBakedOrder = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedOrder"));
            string realPlacementFlatImportBakedEnvelope = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedEnvelope"));
            string realPlacementFlatImportBakedDx = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedDx"));
            string realPlacementFlatImportBakedDy = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedDy"));
            string realPlacementFlatImportBakedTotalArea = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedTotalArea"));
            string realPlacementFlatImportBakedScore = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedScore"));
            // The height-ok flag goes through JsonBoolYesNo and prints "-" when blank. The
            // over-height value is a cleaned raw string and also prints "-".
            string realPlacementFlatImportBakedHeightOk = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedHeightOk"));
            string realPlacementFlatImportBakedOverHeight = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedOverHeight"));
            // The baked trace is capped at 180 characters.
            string realPlacementFlatImportBakedTrace = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementFlatImportBakedTrace"));
            if (!string.IsNullOrWhiteSpace(realPlacementFlatImportBakedTrace) && realPlacementFlatImportBakedTrace.Length > 180)
                realPlacementFlatImportBakedTrace = realPlacementFlatImportBakedTrace.Substring(0, 180);
            // The contract audit allows 900 characters. Its samples and the output samples read
            // from keys with a 764 suffix allow 700 each.
            string realPlacementContractAudit760 = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementContractAudit760"));
            if (!string.IsNullOrWhiteSpace(realPlacementContractAudit760) && realPlacementContractAudit760.Length > 900)
                realPlacementContractAudit760 = realPlacementContractAudit760.Substring(0, 900);
            string realPlacementContractAuditSamples760 = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementContractAuditSamples760"));
            if (!string.IsNullOrWhiteSpace(realPlacementContractAuditSamples760) && realPlacementContractAuditSamples760.Length > 700)
                realPlacementContractAuditSamples760 = realPlacementContractAuditSamples760.Substring(0, 700);
            string realPlacementContractOutSamples764 = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementContractOutSamples764"));
            if (!string.IsNullOrWhiteSpace(realPlacementContractOutSamples764) && realPlacementContractOutSamples764.Length > 700)
                realPlacementContractOutSamples764 = realPlacementContractOutSamples764.Substring(0, 700);
            // The stable-map audit allows 900 characters. The mismatch and output strings allow
            // 700 each.
            string realPlacementStableMapAudit769 = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementStableMapAudit769"));
            if (!string.IsNullOrWhiteSpace(realPlacementStableMapAudit769) && realPlacementStableMapAudit769.Length > 900)
                realPlacementStableMapAudit769 = realPlacementStableMapAudit769.Substring(0, 900);
            string realPlacementStableMapMismatch769 = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementStableMapMismatch769"));
            if (!string.IsNullOrWhiteSpace(realPlacementStableMapMismatch769) && realPlacementStableMapMismatch769.Length > 700)
                realPlacementStableMapMismatch769 = realPlacementStableMapMismatch769.Substring(0, 700);
            // The stable-map output is read first, then the post-bake spread, and only after that
            // is the output capped. The spread value has no length cap of its own, so it is
            // printed in full as "post-bake-spread".
            string realPlacementStableMapOut769 = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementStableMapOut769"));
            string realPlacementPostBakeSpread776 = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementPostBakeSpread776"));
            if (!string.IsNullOrWhiteSpace(realPlacementStableMapOut769) && realPlacementStableMapOut769.Length > 700)
                realPlacementStableMapOut769 = realPlacementStableMapOut769.Substring(0, 700);
            // The displayed placed count and parts count print together as
            // "display-placed=placed/parts", each side "-" when blank.
            string realPlacementDisplayNumPlaced = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementDisplayNumPlaced"));
            string realPlacementDisplayNumParts = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "realPlacementDisplayNumParts"));
            // The payload argument count falls back to "0". The type, constructor and tag of
            // argument 0 fall back to "-".
            string displayPayloadArgCount = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayPayloadArgCount"));
            string displayPayloadArg0Type = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayPayloadArg0Type"));
            string displayPayloadArg0Ctor = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayPayloadArg0Ctor"));
            string displayPayloadArg0Tag = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayPayloadArg0Tag"));
            // The argument-0 keys and the argument-0 child tags are each capped at 140 characters.
            string displayPayloadArg0Keys = ExtractJsonString(json, "displayPayloadArg0Keys");
            if (!string.IsNullOrWhiteSpace(displayPayloadArg0Keys) && displayPayloadArg0Keys.Length > 140)
                displayPayloadArg0Keys = displayPayloadArg0Keys.Substring(0, 140);
            string displayPayloadArg0Length = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayPayloadArg0Length"));
            string displayPayloadArg0ChildTags = ExtractJsonString(json, "displayPayloadArg0ChildTags");
            if (!string.IsNullOrWhiteSpace(displayPayloadArg0ChildTags) && displayPayloadArg0ChildTags.Length > 140)
                displayPayloadArg0ChildTags = displayPayloadArg0ChildTags.Substring(0, 140);
            // The type and value of argument 1 print "-" when blank. Neither is truncated.
            string displayPayloadArg1Type = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayPayloadArg1Type"));
            string displayPayloadArg1Value = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayPayloadArg1Value"));
            // Of the shape path, only its file name is used, as "display-payload-report". The
            // shape source prints in full as "display-payload-source".
            string displayPayloadShapePath = ExtractJsonString(json, "displayPayloadShapePath");
            string displayPayloadShapeSource = ExtractJsonString(json, "displayPayloadShapeSource");
            // The first-useful args length and the current args length each print with "0" when
            // blank.
            string displayFirstUsefulArgsLength = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayFirstUsefulArgsLength"));
            string displayArgsLength = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "displayArgsLength"));
            string displayPayloadShapePathName = string.IsNullOrWhiteSpace(displayPayloadShapePath) ? "-" : System.IO.Path.GetFileName(displayPayloadShapePath);
            // The timer errors are capped at 120 characters and appear late in the output as
            // "timer-errors".
            string syncTimerErrors = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "syncTimerErrors"));
            if (!string.IsNullOrWhiteSpace(syncTimerErrors) && syncTimerErrors.Length > 120)
                syncTimerErrors = syncTimerErrors.Substring(0, 120);
            // The NFP, GA and placement mention counts print with no blank placeholder. They are
            // near the end of the line, just before the report name.
            string nfpMentions = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "nfpMentions"));
            string gaMentions = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "gaMentions"));
            string placementMentions = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "placementMentions"));
            // The report path is later reduced to its file name, like the output and shape paths.
            string reportPath = ExtractJsonString(json, "reportPath");
            // The manual-launch probe flag is kept raw and rendered through IsJsonTrue711E as "si"
            // or "no". The attempt count falls back to "0".
            string manualLaunchProbe = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "manualLaunchProbe"));
            string manualLaunchAttempts = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "manualLaunchAttempts"));
            // The manual-launch trace allows 220 characters and the manual-launch error 160.
            string manualLaunchTrace = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "manualLaunchTraceText"));
            if (!string.IsNullOrWhiteSpace(manualLaunchTrace) && manualLaunchTrace.Length > 220)
                manualLaunchTrace = manualLaunchTrace.Substring(0, 220);
            string manualLaunchError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "manualLaunchErrorText"));
            if (!string.IsNullOrWhiteSpace(manualLaunchError) && manualLaunchError.Length > 160)
                manualLaunchError = manualLaunchError.Substring(0, 160);
            // The NFP probe-installed flag prints "-" when blank. The stage trace is capped at 180
            // characters and the wrap error at 120.
            string nfpProbeInstalled = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "nfpProbeInstalled"));
            string nfpStageTrace = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "nfpStageTraceText"));
            if (!string.IsNullOrWhiteSpace(nfpStageTrace) && nfpStageTrace.Length > 180)
                nfpStageTrace = nfpStageTrace.Substring(0, 180);
            string nfpWrapError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "nfpWrapError"));
            if (!string.IsNullOrWhiteSpace(nfpWrapError) && nfpWrapError.Length > 120)
                nfpWrapError = nfpWrapError.Substring(0, 120);
            // Each geometry counter group (no-fit, Minkowski, rotate, area, bounds) prints as
            // "calls/returns", then a max-ms value, then a last-size string. The order here is
            // calls first, which is the reverse of the ok/calls order used for polygonify. For
            // example, 40 calls with 38 returns prints "nofit=40/38".
            string noFitCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "noFitPolygonCalls"));
            string noFitReturns = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "noFitPolygonReturns"));
            string noFitMaxMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "noFitPolygonMaxMs"));
            // The last-size strings for these five groups come from ExtractJsonString and are not
            // truncated. Each prints "-" when blank.
            string noFitLast = ExtractJsonString(json, "noFitPolygonLastSizes");
            string minkowskiCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "minkowskiCalls"));
            string minkowskiReturns = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "minkowskiReturns"));
            string minkowskiMaxMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "minkowskiMaxMs"));
            string minkowskiLast = ExtractJsonString(json, "minkowskiLastSizes");
            string rotateCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "rotatePolygonCalls"));
            string rotateReturns = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "rotatePolygonReturns"));
            string rotateMaxMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "rotatePolygonMaxMs"));
            string rotateLast = ExtractJsonString(json, "rotatePolygonLastSize");
            string areaCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "polygonAreaCalls"));
            string areaReturns = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "polygonAreaReturns"));
            string areaMaxMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "polygonAreaMaxMs"));
            string areaLast = ExtractJsonString(json, "polygonAreaLastSize");
            string boundsCalls = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPolygonBoundsCalls"));
            string boundsReturns = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPolygonBoundsReturns"));
            string boundsMaxMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "getPolygonBoundsMaxMs"));
            string boundsLast = ExtractJsonString(json, "getPolygonBoundsLastSize");
            // The start-call ok flag prints "-" when blank. The elapsed time prints "0", and the
            // error is capped at 160 characters.
            string startCallOk = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "startCallOk"));
            string startCallMs = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "startCallElapsedMs"));
            string startCallError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "startCallError"));
            if (!string.IsNullOrWhiteSpace(startCallError) && startCallError.Length > 160)
                startCallError = startCallError.Substring(0, 160);
            // The patch-applied flag, the labels and the last stage print with "-" when blank. The
            // labels and last stage are not truncated.
            string sourcePatchApplied = JsonBoolYesNo(ExtractJsonValueRaw711E(json, "sourcePatchApplied"));
            string sourcePatchLabels = ExtractJsonString(json, "sourcePatchLabels");
            string sourceStageLast = ExtractJsonString(json, "sourceStageLast");
            string sourceStageTrace = ExtractJsonString(json, "sourceStageTraceText");
            string sourceStageCounts = ExtractJsonString(json, "sourceStageCountsText");
            // The stage trace and stage counts are read first and truncated afterwards: 220
            // characters for the trace and 180 for the counts.
            if (!string.IsNullOrWhiteSpace(sourceStageTrace) && sourceStageTrace.Length > 220)
                sourceStageTrace = sourceStageTrace.Substring(0, 220);
            if (!string.IsNullOrWhiteSpace(sourceStageCounts) && sourceStageCounts.Length > 180)
                sourceStageCounts = sourceStageCounts.Substring(0, 180);
            // The launch-worker return text is capped at 140 characters and printed as
            // "launch-ret".
            string launchWorkerReturnText = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "launchWorkerReturnText"));
            if (!string.IsNullOrWhiteSpace(launchWorkerReturnText) && launchWorkerReturnText.Length > 140)
                launchWorkerReturnText = launchWorkerReturnText.Substring(0, 140);
            // The working-after value renders through IsJsonTrue711E as "si" or "no". The
            // parallel-after value prints "0" when blank.
            string launchWorkerWorkingAfter = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "launchWorkerWorkingAfter"));
            string launchWorkerParallelAfter = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "launchWorkerParallelAfter"));
            // The manual-launch probe error is capped at 160 characters and printed as
            // "manual-launch-probe-error".
            string manualLaunchProbeError = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "manualLaunchProbeError"));
            if (!string.IsNullOrWhiteSpace(manualLaunchProbeError) && manualLaunchProbeError.Length > 160)
                manualLaunchProbeError = manualLaunchProbeError.Substring(0, 160);

            // The report path is reduced to its file name, with "-" when blank. It is the last
            // field of the summary.
            string reportName = string.IsNullOrWhiteSpace(reportPath) ? "-" : System.IO.Path.GetFileName(reportPath);
            // The output is one line of ", "-separated key=value pairs whose keys are short
            // display names, not the JSON key names, and whose order differs from the read order
            // above. Blank counts usually show "0" and blank text shows "-". A few fields have no
            // placeholder and can print empty, and the "si"/"no" fields print "no" for anything
            // not treated as true. No escaping is done, so a value that contains ", " or "="
            // blends into the surrounding pairs.
            return "status-json=" + statusName +
                   ", svgnest-loaded=" + svgnestLoaded +
                   ", deepnest-loaded=" + deepnestLoaded +
                   ", loaded-js=" + loadedCount +
                   ", load-errors=" + errorCount +
                   ", pieces=" + pieces +
                   ", bin-width-mm=" + binWidth +
                   ", valid-bounds=" + validBounds +
                   ", invalid-bounds=" + invalidBounds +
                   ", init-attempts=" + initAttempts +
                   ", first-cycle=attempted" +
                   ", matrix-shim=" + matrixShim +
                   ", matrix-isidentity-shim=" + matrixIdentityShim +
                   ", matrix-calc-shim=" + matrixCalcShim +
                   ", pathseglist-shim=" + pathSegListShim +
                   ", placement-worker=" + (string.IsNullOrWhiteSpace(placementWorkerLoaded) ? "-" : placementWorkerLoaded) +
                   ", placement-worker-type=" + (string.IsNullOrWhiteSpace(placementWorkerType) ? "-" : placementWorkerType) +
                   ", parallel=" + (string.IsNullOrWhiteSpace(parallelLoaded) ? "-" : parallelLoaded) +
                   ", parallel-type=" + (string.IsNullOrWhiteSpace(parallelType) ? "-" : parallelType) +
                   ", parallel-force=" + (string.IsNullOrWhiteSpace(parallelForce) ? "-" : parallelForce) +
                   ", parallel-before-shim=" + (string.IsNullOrWhiteSpace(parallelBefore) ? "-" : parallelBefore) +
                   ", parallel-after-shim=" + (string.IsNullOrWhiteSpace(parallelAfter) ? "-" : parallelAfter) +
                   ", parallel-force-error=" + (string.IsNullOrWhiteSpace(parallelForceError) ? "-" : parallelForceError) +
                   ", parallel-require=" + (string.IsNullOrWhiteSpace(parallelRequire) ? "-" : parallelRequire) +
                   ", parallel-map=" + (string.IsNullOrWhiteSpace(parallelMap) ? "-" : parallelMap) +
                   ", parallel-map-cb=" + (string.IsNullOrWhiteSpace(parallelMapCallback) ? "-" : parallelMapCallback) + ":" + (string.IsNullOrWhiteSpace(parallelMapCallbackName) ? "-" : parallelMapCallbackName) +
                   ", parallel-map-data=" + (string.IsNullOrWhiteSpace(parallelMapData) ? "0" : parallelMapData) +
                   ", parallel-map-started=" + (string.IsNullOrWhiteSpace(parallelMapStarted) ? "0" : parallelMapStarted) +
                   ", parallel-map-returned=" + (string.IsNullOrWhiteSpace(parallelMapReturned) ? "0" : parallelMapReturned) +
                   ", parallel-map-last=" + (string.IsNullOrWhiteSpace(parallelMapLast) ? "-" : parallelMapLast) + "/" + (string.IsNullOrWhiteSpace(parallelMapLastReturn) ? "-" : parallelMapLastReturn) +
                   ", parallel-map-ms=" + (string.IsNullOrWhiteSpace(parallelMapLastMs) ? "0" : parallelMapLastMs) + "/" + (string.IsNullOrWhiteSpace(parallelMapMaxMs) ? "0" : parallelMapMaxMs) +
                   ", parallel-map-item=" + (string.IsNullOrWhiteSpace(parallelMapLastItem) ? "-" : parallelMapLastItem) +
                   ", parallel-worker=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolUsed) ? "-" : parallelWorkerPoolUsed) +
                   ", parallel-worker-avail=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolAvailable) ? "-" : parallelWorkerPoolAvailable) +
                   ", parallel-worker-count=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolWorkerCount) ? "0" : parallelWorkerPoolWorkerCount) + "/" + (string.IsNullOrWhiteSpace(parallelWorkerPoolRequested) ? "0" : parallelWorkerPoolRequested) +
                   ", parallel-worker-items=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolReturnedItems) ? "0" : parallelWorkerPoolReturnedItems) + "/" + (string.IsNullOrWhiteSpace(parallelWorkerPoolItemCount) ? "0" : parallelWorkerPoolItemCount) +
                   ", parallel-worker-ms=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolElapsedMs) ? "0" : parallelWorkerPoolElapsedMs) +
                   ", parallel-worker-error=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolError) ? "-" : parallelWorkerPoolError) +
                   ", parallel-worker-mode=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolMode) ? "-" : parallelWorkerPoolMode) +
                   ", parallel-worker-progress=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolDoneItems) ? "0" : parallelWorkerPoolDoneItems) + "/" + (string.IsNullOrWhiteSpace(parallelWorkerPoolItemCount) ? "0" : parallelWorkerPoolItemCount) +
                   ", parallel-worker-next=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolNextIndex) ? "0" : parallelWorkerPoolNextIndex) +
                   ", parallel-worker-trace=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolProgressTrace) ? "-" : parallelWorkerPoolProgressTrace) +
                   ", parallel-worker-boot=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolBootTrace) ? "-" : parallelWorkerPoolBootTrace) +
                   ", parallel-worker-fns=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolKnownFunctions) ? "-" : parallelWorkerPoolKnownFunctions) +
                   ", parallel-worker-event-error=" + (string.IsNullOrWhiteSpace(parallelWorkerPoolEventError) ? "-" : parallelWorkerPoolEventError) +
                   ", parallel-map-trace=" + (string.IsNullOrWhiteSpace(parallelMapItemTraceText) ? "-" : parallelMapItemTraceText) +
                   ", parallel-map-return-trace=" + (string.IsNullOrWhiteSpace(parallelMapReturnTraceText) ? "-" : parallelMapReturnTraceText) +
                   ", parallel-map-shape=" + (string.IsNullOrWhiteSpace(parallelMapReturnShapeTrace) ? "-" : parallelMapReturnShapeTrace) +
                   ", placement-map-object=" + (string.IsNullOrWhiteSpace(placementMapObjectShapeTrace) ? "-" : placementMapObjectShapeTrace) +
                   ", placement-map-pcount=" + (string.IsNullOrWhiteSpace(placementMapObjectPlacementCount) ? "0" : placementMapObjectPlacementCount) +
                   ", placement-nfp-probe=" + (string.IsNullOrWhiteSpace(placementNfpProbe738) ? "-" : placementNfpProbe738) +
                   ", placement-nfp-alias=" + (string.IsNullOrWhiteSpace(placementNfpAlias738) ? "-" : placementNfpAlias738) +
                   ", placement-ifp-repair=" + (string.IsNullOrWhiteSpace(placementIfpRepair739) ? "-" : placementIfpRepair739) +
                   ", placement-ifp-exact-audit=" + (string.IsNullOrWhiteSpace(placementIfpExactAudit757) ? "-" : placementIfpExactAudit757) +
                   ", native-nofit-source=" + (string.IsNullOrWhiteSpace(nativeNoFitSource751) ? "-" : nativeNoFitSource751) +
                   ", host-required-fns=" + (string.IsNullOrWhiteSpace(hostRequiredInstall752) ? "-" : hostRequiredInstall752) +
                   ", placement-result-after=" + (string.IsNullOrWhiteSpace(placementResultAfter738) ? "-" : placementResultAfter738) +
                   ", placement-worker-hard-bin=" + (string.IsNullOrWhiteSpace(placementWorkerHardBin768) ? "-" : placementWorkerHardBin768) +
                   ", locked-decision-807=" + (string.IsNullOrWhiteSpace(lockedDecisionTrace) ? "-" : lockedDecisionTrace) +
                   ", stable-map-audit=" + (string.IsNullOrWhiteSpace(realPlacementStableMapAudit769) ? "-" : realPlacementStableMapAudit769) +
                   ", stable-map-mismatch=" + (string.IsNullOrWhiteSpace(realPlacementStableMapMismatch769) ? "-" : realPlacementStableMapMismatch769) +
                   ", stable-map-out=" + (string.IsNullOrWhiteSpace(realPlacementStableMapOut769) ? "-" : realPlacementStableMapOut769) +
                   ", parallel-then=" + (string.IsNullOrWhiteSpace(parallelThen) ? "-" : parallelThen) +
                   ", parallel-env=" + (string.IsNullOrWhiteSpace(parallelEnv) ? "-" : parallelEnv) +
                   ", parallel-env-self=" + (string.IsNullOrWhiteSpace(parallelEnvSelf) ? "-" : parallelEnvSelf) +
                   ", parallel-env-keys=" + (string.IsNullOrWhiteSpace(parallelEnvKeys) ? "-" : parallelEnvKeys) +
                   ", placement-worker-envself-wrapper=" + (IsJsonTrue711E(placementWorkerEnvSelfWrapper) ? "si" : "no") +
                   ", placement-worker-envself-calls=" + (string.IsNullOrWhiteSpace(placementWorkerEnvSelfCalls) ? "0" : placementWorkerEnvSelfCalls) +
                   ", placement-worker-envself-persistent=" + (string.IsNullOrWhiteSpace(placementWorkerEnvSelfPersistent) ? "0" : placementWorkerEnvSelfPersistent) +
                   ", placement-worker-envself-error=" + (string.IsNullOrWhiteSpace(placementWorkerEnvSelfError) ? "-" : placementWorkerEnvSelfError) +
                   ", parallel-error=" + (string.IsNullOrWhiteSpace(parallelLastError) ? "-" : parallelLastError) +
                   ", api=" + api +
                   ", parse-ok=" + parseOk +
                   ", parse-error=" + (string.IsNullOrWhiteSpace(parseError) ? "-" : parseError) +
                   ", bin-set=" + binSet +
                   ", started=" + started +
                   ", real-calls=" + calls +
                   ", sync-timer=" + syncTimerInstalled +
                   ", timer-ticks=" + syncTimerTicks +
                   ", timer-cb=" + (string.IsNullOrWhiteSpace(syncTimerTypes) ? "-" : syncTimerTypes) +
                   ", launch-worker-calls=" + launchWorkerCalls +
                   ", launch-worker-error=" + (string.IsNullOrWhiteSpace(launchWorkerError) ? "-" : launchWorkerError) +
                   ", parsed-svg-children=" + (string.IsNullOrWhiteSpace(parsedSvgChildren) ? "-" : parsedSvgChildren) +
                   ", parsed-svg-paths=" + (string.IsNullOrWhiteSpace(parsedSvgPaths) ? "-" : parsedSvgPaths) +
                   ", getparts-calls=" + (string.IsNullOrWhiteSpace(getPartsCalls) ? "0" : getPartsCalls) +
                   ", getparts-in=" + (string.IsNullOrWhiteSpace(getPartsIn) ? "-" : getPartsIn) +
                   ", getparts-out=" + (string.IsNullOrWhiteSpace(getPartsOut) ? "-" : getPartsOut) +
                   ", getparts-stats=" + (string.IsNullOrWhiteSpace(getPartsStats) ? "-" : getPartsStats) +
                   ", getparts-fallback=" + getPartsFallback +
                   ", getparts-fallback-count=" + (string.IsNullOrWhiteSpace(getPartsFallbackCount) ? "0" : getPartsFallbackCount) +
                   ", getparts-fallback-stats=" + (string.IsNullOrWhiteSpace(getPartsFallbackStats) ? "-" : getPartsFallbackStats) +
                   ", getparts-fallback-simplified=" + (string.IsNullOrWhiteSpace(getPartsFallbackSimplified) ? "no" : getPartsFallbackSimplified) +
                   ", simplify-max=" + (string.IsNullOrWhiteSpace(getPartsFallbackSimplifyMax) ? "0" : getPartsFallbackSimplifyMax) +
                   ", simplify-changed=" + (string.IsNullOrWhiteSpace(getPartsFallbackSimplifyChanged) ? "0" : getPartsFallbackSimplifyChanged) +
                   ", simplify-orig=" + (string.IsNullOrWhiteSpace(getPartsFallbackOriginalStats) ? "-" : getPartsFallbackOriginalStats) +
                   ", getparts-fallback-reason=" + (string.IsNullOrWhiteSpace(getPartsFallbackReason) ? "-" : getPartsFallbackReason) +
                   ", native-clean=" + nativeCleanAttempt + "/" + nativeCleanUsed +
                   ",ok=" + (string.IsNullOrWhiteSpace(nativeCleanOk) ? "0" : nativeCleanOk) +
                   ",fail=" + (string.IsNullOrWhiteSpace(nativeCleanFail) ? "0" : nativeCleanFail) +
                   ",stats=" + (string.IsNullOrWhiteSpace(nativeCleanStats) ? "-" : nativeCleanStats) +
                   ",mode=" + (string.IsNullOrWhiteSpace(nativeCleanVariant) ? "-" : nativeCleanVariant) +
                   ",reason=" + (string.IsNullOrWhiteSpace(nativeCleanReason) ? "-" : nativeCleanReason) +
                   ", source-id-align=" + (string.IsNullOrWhiteSpace(sourceIdAlignment) ? "-" : sourceIdAlignment) +
                   ",source-id-samples=" + (string.IsNullOrWhiteSpace(sourceIdSamples) ? "-" : sourceIdSamples) +
                   ", polygonify=" + (string.IsNullOrWhiteSpace(polygonifyOk) ? "0" : polygonifyOk) + "/" + (string.IsNullOrWhiteSpace(polygonifyCalls) ? "0" : polygonifyCalls) +
                   ", polygonify-null=" + (string.IsNullOrWhiteSpace(polygonifyNull) ? "0" : polygonifyNull) +
                   ", polygonify-last-points=" + (string.IsNullOrWhiteSpace(polygonifyLastPoints) ? "-" : polygonifyLastPoints) +
                   ", cleanpoly=" + (string.IsNullOrWhiteSpace(cleanPolygonOk) ? "0" : cleanPolygonOk) + "/" + (string.IsNullOrWhiteSpace(cleanPolygonCalls) ? "0" : cleanPolygonCalls) +
                   ", cleanpoly-null=" + (string.IsNullOrWhiteSpace(cleanPolygonNull) ? "0" : cleanPolygonNull) +
                   ", launch-tree=" + (string.IsNullOrWhiteSpace(launchWorkerArgTreeCount) ? "-" : launchWorkerArgTreeCount) +
                   ", launch-tree-stats=" + (string.IsNullOrWhiteSpace(launchWorkerArgTreeStats) ? "-" : launchWorkerArgTreeStats) +
                   ", launch-bin-points=" + (string.IsNullOrWhiteSpace(launchWorkerArgBinPoints) ? "-" : launchWorkerArgBinPoints) +
                   ", launch-bin-bounds=" + (string.IsNullOrWhiteSpace(launchWorkerArgBinBounds) ? "-" : launchWorkerArgBinBounds) +
                   ", launch-ret=" + (string.IsNullOrWhiteSpace(launchWorkerReturnText) ? "-" : launchWorkerReturnText) +
                   ", launch-working=" + (IsJsonTrue711E(launchWorkerWorkingAfter) ? "si" : "no") +
                   ", launch-parallel-after=" + (string.IsNullOrWhiteSpace(launchWorkerParallelAfter) ? "0" : launchWorkerParallelAfter) +
                   ", manual-launch=" + (IsJsonTrue711E(manualLaunchProbe) ? "si" : "no") +
                   ", manual-launch-attempts=" + (string.IsNullOrWhiteSpace(manualLaunchAttempts) ? "0" : manualLaunchAttempts) +
                   ", manual-launch-trace=" + (string.IsNullOrWhiteSpace(manualLaunchTrace) ? "-" : manualLaunchTrace) +
                   ", manual-launch-error=" + (string.IsNullOrWhiteSpace(manualLaunchError) ? "-" : manualLaunchError) +
                   ", manual-launch-probe-error=" + (string.IsNullOrWhiteSpace(manualLaunchProbeError) ? "-" : manualLaunchProbeError) +
                   ", nfp-probe=" + (string.IsNullOrWhiteSpace(nfpProbeInstalled) ? "-" : nfpProbeInstalled) +
                   ", nfp-trace=" + (string.IsNullOrWhiteSpace(nfpStageTrace) ? "-" : nfpStageTrace) +
                   ", nfp-wrap-error=" + (string.IsNullOrWhiteSpace(nfpWrapError) ? "-" : nfpWrapError) +
                   ", nofit=" + (string.IsNullOrWhiteSpace(noFitCalls) ? "0" : noFitCalls) + "/" + (string.IsNullOrWhiteSpace(noFitReturns) ? "0" : noFitReturns) +
                   ", nofit-max-ms=" + (string.IsNullOrWhiteSpace(noFitMaxMs) ? "0" : noFitMaxMs) +
                   ", nofit-last=" + (string.IsNullOrWhiteSpace(noFitLast) ? "-" : noFitLast) +
                   ", minkowski=" + (string.IsNullOrWhiteSpace(minkowskiCalls) ? "0" : minkowskiCalls) + "/" + (string.IsNullOrWhiteSpace(minkowskiReturns) ? "0" : minkowskiReturns) +
                   ", minkowski-max-ms=" + (string.IsNullOrWhiteSpace(minkowskiMaxMs) ? "0" : minkowskiMaxMs) +
                   ", minkowski-last=" + (string.IsNullOrWhiteSpace(minkowskiLast) ? "-" : minkowskiLast) +
                   ", rotate=" + (string.IsNullOrWhiteSpace(rotateCalls) ? "0" : rotateCalls) + "/" + (string.IsNullOrWhiteSpace(rotateReturns) ? "0" : rotateReturns) +
                   ", rotate-max-ms=" + (string.IsNullOrWhiteSpace(rotateMaxMs) ? "0" : rotateMaxMs) +
                   ", rotate-last=" + (string.IsNullOrWhiteSpace(rotateLast) ? "-" : rotateLast) +
                   ", area=" + (string.IsNullOrWhiteSpace(areaCalls) ? "0" : areaCalls) + "/" + (string.IsNullOrWhiteSpace(areaReturns) ? "0" : areaReturns) +
                   ", area-max-ms=" + (string.IsNullOrWhiteSpace(areaMaxMs) ? "0" : areaMaxMs) +
                   ", area-last=" + (string.IsNullOrWhiteSpace(areaLast) ? "-" : areaLast) +
                   ", bounds=" + (string.IsNullOrWhiteSpace(boundsCalls) ? "0" : boundsCalls) + "/" + (string.IsNullOrWhiteSpace(boundsReturns) ? "0" : boundsReturns) +
                   ", bounds-max-ms=" + (string.IsNullOrWhiteSpace(boundsMaxMs) ? "0" : boundsMaxMs) +
                   ", bounds-last=" + (string.IsNullOrWhiteSpace(boundsLast) ? "-" : boundsLast) +
                   ", start-call-ok=" + (string.IsNullOrWhiteSpace(startCallOk) ? "-" : startCallOk) +
                   ", start-call-ms=" + (string.IsNullOrWhiteSpace(startCallMs) ? "0" : startCallMs) +
                   ", start-call-error=" + (string.IsNullOrWhiteSpace(startCallError) ? "-" : startCallError) +
                   ", source-patch=" + (string.IsNullOrWhiteSpace(sourcePatchApplied) ? "-" : sourcePatchApplied) +
                   ", source-patch-labels=" + (string.IsNullOrWhiteSpace(sourcePatchLabels) ? "-" : sourcePatchLabels) +
                   ", source-stage-last=" + (string.IsNullOrWhiteSpace(sourceStageLast) ? "-" : sourceStageLast) +
                   ", source-stage-trace=" + (string.IsNullOrWhiteSpace(sourceStageTrace) ? "-" : sourceStageTrace) +
                   ", source-stage-counts=" + (string.IsNullOrWhiteSpace(sourceStageCounts) ? "-" : sourceStageCounts) +
                   ", parallel-shared-state=" + (string.Equals(parallelSharedStateLinked, "true", System.StringComparison.OrdinalIgnoreCase) ? "si" : "no") +
                   ", parallel-last-data=" + (string.IsNullOrWhiteSpace(parallelLastDataType) ? "-" : parallelLastDataType) +
                   ", parallel-last-error=" + (string.IsNullOrWhiteSpace(parallelLastError) ? "-" : parallelLastError) +
                   ", parallel-constructs=" + (string.IsNullOrWhiteSpace(parallelConstructs) ? "0" : parallelConstructs) +
                   ", parallel-spawn=" + (string.IsNullOrWhiteSpace(parallelSpawn) ? "0" : parallelSpawn) +
                   ", tick-trace=" + (string.IsNullOrWhiteSpace(tickTrace) ? "-" : tickTrace) +
                   ", progress-events=" + progressEventCount +
                   ", display-events=" + displayEventCount +
                   ", display-noarg=" + (string.IsNullOrWhiteSpace(displayNoArg) ? "0" : displayNoArg) +
                   ", display-witharg=" + (string.IsNullOrWhiteSpace(displayWithArg) ? "0" : displayWithArg) +
                   ", display-useful=" + (string.IsNullOrWhiteSpace(displayUseful) ? "0" : displayUseful) +
                   ", display-empty-array=" + (string.IsNullOrWhiteSpace(displayEmptyArray) ? "0" : displayEmptyArray) +
                   ", display-nonempty-array=" + (string.IsNullOrWhiteSpace(displayNonEmptyArray) ? "0" : displayNonEmptyArray) +
                   ", display-useful-trace=" + (string.IsNullOrWhiteSpace(displayUsefulTrace) ? "-" : displayUsefulTrace) +
                   ", display-argc-trace=" + (string.IsNullOrWhiteSpace(displayArgcTrace) ? "-" : displayArgcTrace) +
                   ", timer-errors=" + (string.IsNullOrWhiteSpace(syncTimerErrors) ? "-" : syncTimerErrors) +
                   ", real-placement-complete=" + realPlacementComplete +
                   ", real-placement-count=" + (string.IsNullOrWhiteSpace(realPlacementCount) ? "0" : realPlacementCount) + "/" + pieces +
                   ", real-placement-raw=" + (string.IsNullOrWhiteSpace(realPlacementRawCount) ? "0" : realPlacementRawCount) +
                   ", real-placement-unique=" + (string.IsNullOrWhiteSpace(realPlacementUniqueIds) ? "0" : realPlacementUniqueIds) +
                   ", real-placement-unplaced=" + (string.IsNullOrWhiteSpace(realPlacementUnplaced) ? "-" : realPlacementUnplaced) +
                   ", real-placement-fitness=" + (string.IsNullOrWhiteSpace(realPlacementFitness) ? "-" : realPlacementFitness) +
                   ", real-placement-svg=" + realPlacementSvgWritten +
                   ", real-placement-mode=" + (string.IsNullOrWhiteSpace(realPlacementModeClean) ? "-" : realPlacementModeClean) +
                   ", flat-import-paths=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportPathCount) ? "0" : realPlacementFlatImportPathCount) +
                   ", flat-import-mapped=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportMappedCount) ? "0" : realPlacementFlatImportMappedCount) +
                   ", flat-import-output-paths=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportOutputPathCount) ? "0" : realPlacementFlatImportOutputPathCount) +
                   ", flat-import-empty-d=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportEmptyDCount) ? "0" : realPlacementFlatImportEmptyDCount) +
                   ", flat-import-display-records=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportDisplayRecordCount) ? "0" : realPlacementFlatImportDisplayRecordCount) +
                   ", flat-import-order-fallback=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportOrderFallbackCount) ? "0" : realPlacementFlatImportOrderFallbackCount) +
                   ", flat-import-readback-paths=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportReadbackPathCount) ? "0" : realPlacementFlatImportReadbackPathCount) +
                   ", flat-import-readback-bytes=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportReadbackBytes) ? "0" : realPlacementFlatImportReadbackBytes) +
                   ", flat-import-baked-order=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedOrder) ? "-" : realPlacementFlatImportBakedOrder) +
                   ", flat-import-baked-envelope=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedEnvelope) ? "-" : realPlacementFlatImportBakedEnvelope) +
                   ", flat-import-baked-dx=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedDx) ? "0" : realPlacementFlatImportBakedDx) +
                   ", flat-import-baked-dy=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedDy) ? "0" : realPlacementFlatImportBakedDy) +
                   ", flat-import-baked-area=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedTotalArea) ? "0" : realPlacementFlatImportBakedTotalArea) +
                   ", flat-import-baked-score=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedScore) ? "0" : realPlacementFlatImportBakedScore) +
                   ", flat-import-height-ok=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedHeightOk) ? "-" : realPlacementFlatImportBakedHeightOk) +
                   ", flat-import-over-height=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedOverHeight) ? "-" : realPlacementFlatImportBakedOverHeight) +
                   ", flat-import-baked-trace=" + (string.IsNullOrWhiteSpace(realPlacementFlatImportBakedTrace) ? "-" : realPlacementFlatImportBakedTrace) +
                   ", placement-contract-audit=" + (string.IsNullOrWhiteSpace(realPlacementContractAudit760) ? "-" : realPlacementContractAudit760) +
                   ", placement-contract-samples=" + (string.IsNullOrWhiteSpace(realPlacementContractAuditSamples760) ? "-" : realPlacementContractAuditSamples760) +
                   ", placement-contract-out=" + (string.IsNullOrWhiteSpace(realPlacementContractOutSamples764) ? "-" : realPlacementContractOutSamples764) +
                   ", post-bake-spread=" + (string.IsNullOrWhiteSpace(realPlacementPostBakeSpread776) ? "-" : realPlacementPostBakeSpread776) +
                   ", display-svg-count=" + (string.IsNullOrWhiteSpace(realPlacementDisplaySvgCount) ? "0" : realPlacementDisplaySvgCount) +
                   ", display-group-count=" + (string.IsNullOrWhiteSpace(realPlacementDisplayGroupCount) ? "0" : realPlacementDisplayGroupCount) +
                   ", display-path-count=" + (string.IsNullOrWhiteSpace(realPlacementDisplayPathCount) ? "0" : realPlacementDisplayPathCount) +
                   ", display-node-count=" + (string.IsNullOrWhiteSpace(realPlacementDisplayNodeCount) ? "0" : realPlacementDisplayNodeCount) +
                   ", display-node-tags=" + (string.IsNullOrWhiteSpace(realPlacementDisplayNodeTags) ? "-" : realPlacementDisplayNodeTags) +
                   ", display-placed=" + (string.IsNullOrWhiteSpace(realPlacementDisplayNumPlaced) ? "-" : realPlacementDisplayNumPlaced) +
                   "/" + (string.IsNullOrWhiteSpace(realPlacementDisplayNumParts) ? "-" : realPlacementDisplayNumParts) +
                   ", display-payload-source=" + (string.IsNullOrWhiteSpace(displayPayloadShapeSource) ? "-" : displayPayloadShapeSource) +
                   ", display-firstargs-len=" + (string.IsNullOrWhiteSpace(displayFirstUsefulArgsLength) ? "0" : displayFirstUsefulArgsLength) +
                   ", display-args-len=" + (string.IsNullOrWhiteSpace(displayArgsLength) ? "0" : displayArgsLength) +
                   ", display-payload-argc=" + (string.IsNullOrWhiteSpace(displayPayloadArgCount) ? "0" : displayPayloadArgCount) +
                   ", display-payload-arg0-type=" + (string.IsNullOrWhiteSpace(displayPayloadArg0Type) ? "-" : displayPayloadArg0Type) +
                   ", display-payload-arg0-ctor=" + (string.IsNullOrWhiteSpace(displayPayloadArg0Ctor) ? "-" : displayPayloadArg0Ctor) +
                   ", display-payload-arg0-tag=" + (string.IsNullOrWhiteSpace(displayPayloadArg0Tag) ? "-" : displayPayloadArg0Tag) +
                   ", display-payload-arg0-len=" + (string.IsNullOrWhiteSpace(displayPayloadArg0Length) ? "-" : displayPayloadArg0Length) +
                   ", display-payload-arg0-children=" + (string.IsNullOrWhiteSpace(displayPayloadArg0ChildTags) ? "-" : displayPayloadArg0ChildTags) +
                   ", display-payload-arg0-keys=" + (string.IsNullOrWhiteSpace(displayPayloadArg0Keys) ? "-" : displayPayloadArg0Keys) +
                   ", display-payload-arg1-type=" + (string.IsNullOrWhiteSpace(displayPayloadArg1Type) ? "-" : displayPayloadArg1Type) +
                   ", display-payload-arg1-value=" + (string.IsNullOrWhiteSpace(displayPayloadArg1Value) ? "-" : displayPayloadArg1Value) +
                   ", display-payload-report=" + displayPayloadShapePathName +
                   ", real-placement-output=" + realPlacementOutputName +
                   ", nfp-mentions=" + nfpMentions +
                   ", ga-mentions=" + gaMentions +
                   ", placement-mentions=" + placementMentions +
                   ", report=" + reportName;
        }
        catch (Exception ex)
        {
            // Only the exception type name is reported, for example
            // "status-json=read-error:IOException". The message and stack trace are dropped, so a
            // caller gets a fixed-form string instead of an exception.
            return "status-json=read-error:" + ex.GetType().Name;
        }
    }
}
