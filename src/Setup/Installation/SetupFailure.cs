/*
 * Carries a support code and a user-facing message as an exception, built by factories for three
 * sources: damaged payloads, deployment HRESULTs and named automatic-update codes. FromDeployment
 * uses the formatted HRESULT as the code, picks the message from the HRESULT map and keeps the raw
 * value in DeploymentHResult. The other factories leave that value null. Unmapped HRESULTs and
 * codes fall back to generic text asking the user to report the code and log folder.
 */
namespace Dramerel.App.Ivy.Setup.Installation;

/// <summary>
/// 사용자에게 그대로 보여 줄 수 있는 실패. 원인 코드는 지원용 식별자이고
/// 화면 문구는 조치 안내를 담는다.
/// </summary>
internal sealed class SetupFailure : Exception
{
    // 설치 파일이 빠졌거나 실행 파일을 직접 옮겨 오는 등 손상된 배포물은
    // 재시도해도 해결되지 않으므로, 네트워크 안내가 아니라 다시 받기를 요구한다.
    internal const string PayloadMessage =
        "설치 파일이 손상되었거나 완전히 받아지지 않았습니다. TorraBex.exe를 다시 받아 실행하세요.";

    internal SetupFailure(string code, string userMessage, Exception? inner = null)
        : base(userMessage, inner)
    {
        Code = code;
        // The same text also becomes the base exception Message.
        UserMessage = userMessage;
    }

    internal string Code { get; }

    internal string UserMessage { get; }

    /// <summary>
    /// Only FromDeployment sets this, through its object initializer.
    /// </summary>
    internal int? DeploymentHResult { get; private init; }

    /// <summary>
    /// The caller chooses the code; the message is always the fixed payload text.
    /// </summary>
    internal static SetupFailure Payload(string code) => new(code, PayloadMessage);

    internal static SetupFailure FromDeployment(int hresult, Exception? inner = null) =>
        new(
            code: FormatHResult(hresult),
            userMessage: DeploymentMessage(hresult),
            inner: inner)
        {
            DeploymentHResult = hresult,
        };

    internal static SetupFailure Automatic(string code) => new(code, AutomaticMessage(code));

    /// <summary>
    /// Prints eight uppercase hex digits, so -2147009278 becomes "0x80073D02", the same form as the
    /// hr field in SetupLog.Error.
    /// </summary>
    internal static string FormatHResult(int hresult) =>
        "0x" + unchecked((uint)hresult).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Matching on the uint value lets hex literals above int.MaxValue be written directly. Several
    /// codes share one message, and any code not listed gets the generic install-failure text.
    /// </summary>
    internal static string DeploymentMessage(int hresult) =>
        unchecked((uint)hresult) switch
        {
            // 앱이 아직 실행 중이라 패키지를 바꾸지 못한 경우.
            0x80073D02 =>
                "Clevi가 실행 중이라 업데이트하지 못했습니다. 알림 영역의 Dramerel 아이콘 메뉴에서 'Dramerel 종료'를 누른 뒤 다시 시도하세요.",

            0x80073CFF or 0x80073D01 =>
                "이 PC의 정책이 앱 설치를 막고 있습니다. 회사나 학교 PC라면 관리자에게 문의하세요.",

            0x80096004 or 0x800B0004 or 0x800B0100 or 0x800B0101 or 0x800B0109 or 0x800B010A =>
                "설치 파일의 서명을 확인할 수 없어 설치하지 않았습니다. 공식 배포처에서 TorraBex.exe를 다시 받으세요.",

            0x80073D06 =>
                "이 PC에 더 새로운 Clevi가 설치되어 있어 이전 버전으로 바꾸지 않았습니다.",

            0x80070070 or 0x80073CF4 =>
                "디스크 공간이 부족합니다. 공간을 확보한 뒤 다시 시도하세요.",

            // 패키지를 열거나 읽지 못한 경우는 파일 손상으로 안내한다.
            0x80073CF0 or 0x80073CF2 =>
                PayloadMessage,

            0x80073CF3 or 0x80073CFB =>
                "설치된 Dramerel 또는 필요한 Windows 구성 요소와 맞지 않아 설치하지 못했습니다. 설정 > 앱 > 설치된 앱에서 Clevi를 확인한 뒤 다시 시도하세요.",

            0x80073D10 =>
                "이 PC의 프로세서에서는 이 설치 파일을 사용할 수 없습니다.",

            _ => "Clevi를 설치하지 못했습니다. 다시 시도해도 같다면 오류 코드와 " +
                "로그 폴더를 지원팀에 알려 주세요."
        };

    /// <summary>
    /// Requires an exact, case-sensitive code. An unknown code gets the generic update text but is
    /// still kept in Code.
    /// </summary>
    private static string AutomaticMessage(string code) => code switch
    {
        "SETUP-UPDATE-STILL-RUNNING" =>
            "Clevi가 아직 실행 중이라 업데이트하지 못했습니다. 알림 영역의 Dramerel 아이콘 메뉴에서 'Dramerel 종료'를 누른 뒤 다시 시도하세요.",
        "SETUP-UPDATE-CONFLICT" =>
            "게시자가 다른 Clevi가 함께 설치되어 있어 자동으로 업데이트하지 않았습니다. 설정 > 앱에서 확인한 뒤 TorraBex.exe로 직접 설치하세요.",
        "SETUP-UPDATE-NOT-INSTALLED" =>
            "업데이트할 Clevi가 설치되어 있지 않습니다. TorraBex.exe를 직접 실행해 설치하세요.",
        "SETUP-UPDATE-MISMATCH" =>
            "받은 설치 파일이 Clevi가 요청한 버전과 다릅니다. Clevi를 열어 업데이트를 다시 시도하세요.",
        "SETUP-UPDATE-BUSY" =>
            "다른 Dramerel 설치·업데이트가 진행 중입니다. 끝난 뒤 다시 시도하세요.",
        _ => "Clevi를 업데이트하지 못했습니다. 다시 시도해도 같다면 오류 코드와 로그 폴더를 지원팀에 알려 주세요."
    };
}
