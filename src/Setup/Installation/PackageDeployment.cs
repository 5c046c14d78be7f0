/*
 * Wraps the Windows PackageManager for three jobs: listing the current user's packages with a
 * given name, installing a package with its dependencies, and launching an installed package's
 * app. AddAsync turns the WinRT completion callback into an awaitable task and reports progress.
 * It passes token cancellation to the operation and turns a failed status into a SetupFailure
 * built from the best available HRESULT. SafeResult and CancelQuietly keep result reads and cancel
 * requests from throwing into that flow. All methods share one PackageManager instance.
 */
using System.Runtime.InteropServices;
using Dramerel.App.Ivy.Setup.Diagnostics;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace Dramerel.App.Ivy.Setup.Installation;

internal sealed class PackageDeployment
{
    // ErrorCode도 ExtendedErrorCode도 남지 않았을 때 쓰는 일반 실패(E_FAIL) 코드입니다.
    private const int GenericFailure = unchecked((int)0x80004005);

    private readonly PackageManager manager = new();

    internal IReadOnlyList<InstalledPackage> FindByName(string name, SetupLog log)
    {
        var result = new List<InstalledPackage>();
        // An empty user security id means the current user; the name filter is applied here,
        // case-insensitively.
        foreach (var package in manager.FindPackagesForUser(string.Empty))
        {
            // A package whose identity cannot be read is logged and skipped, so one bad entry does
            // not end the listing.
            try
            {
                var id = package.Id;
                if (!string.Equals(id.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                var version = id.Version;
                // The architecture enum name is lowercased, so X64 becomes "x64".
                result.Add(new InstalledPackage(
                    id.Name,
                    id.Publisher,
                    new PackageVersion(version.Major, version.Minor, version.Build, version.Revision),
                    id.Architecture.ToString().ToLowerInvariant(),
                    id.FamilyName,
                    package.IsDevelopmentMode));
            }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
            {
                log.Error("패키지 정보를 읽지 못해 건너뜀", ex);
            }
        }

        return result;
    }

    internal async Task AddAsync(
        string packagePath,
        IReadOnlyList<string> dependencyPaths,
        IProgress<double> progress,
        SetupLog log,
        CancellationToken cancellationToken)
    {
        // Each dependency path must form an absolute Uri; a relative path throws here, before any
        // deployment starts.
        var dependencyUris = dependencyPaths.Select(path => new Uri(path)).ToList();

        // 완료 이벤트를 TaskCompletionSource로 감싸 async/await 흐름에 합류시킵니다.
        var operation = manager.AddPackageAsync(new Uri(packagePath), dependencyUris, DeploymentOptions.None);
        // Continuations run asynchronously, so code after the await does not run inline on the
        // WinRT thread that calls TrySetResult.
        var completion = new TaskCompletionSource<AsyncStatus>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Passes the operation's percentage on unchanged, as a double.
        void OnProgress(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> _, DeploymentProgress value) =>
            progress.Report(value.percentage);
        // TrySetResult ignores a second completion instead of throwing.
        void OnCompleted(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> _, AsyncStatus status) =>
            completion.TrySetResult(status);

        // WinRT invokes a Completed handler at once if the operation has already finished, so
        // attaching the handlers after starting does not lose the result.
        operation.Progress = OnProgress;
        operation.Completed = OnCompleted;

        // The registration is disposed when the method exits, so cancelling the token afterwards
        // no longer reaches this operation.
        await using var cancelRegistration = cancellationToken.Register(() => CancelQuietly(operation, log));

        // 완료는 ConfigureAwait(false)로 기다린다.
        var status = await completion.Task.ConfigureAwait(false);
        // Completed logs and returns, Canceled throws OperationCanceledException with the caller's
        // token, and every other status is treated as a failure.
        switch (status)
        {
            case AsyncStatus.Completed:
                log.Info($"패키지 설치 완료: activity={SafeResult(operation)?.ActivityId}");
                break;

            case AsyncStatus.Canceled:
                throw new OperationCanceledException(cancellationToken);

            default:
                var result = SafeResult(operation);
                // The code comes from the operation's ErrorCode first, then the result's
                // ExtendedErrorCode, then E_FAIL; when both are null, the failure is 0x80004005.
                var failure = operation.ErrorCode?.HResult
                    ?? result?.ExtendedErrorCode?.HResult
                    ?? GenericFailure;
                log.Info($"패키지 설치 실패: {SetupFailure.FormatHResult(failure)} " +
                    $"activity={result?.ActivityId} text={result?.ErrorText}");
                // The operation's ErrorCode, when present, becomes the inner exception.
                throw SetupFailure.FromDeployment(failure, operation.ErrorCode);
        }
    }

    /// <summary>
    /// GetResults can throw after a failed or canceled operation; returning null lets the logging
    /// lines still run.
    /// </summary>
    private static DeploymentResult? SafeResult(
        IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation)
    {
        try
        {
            return operation.GetResults();
        }
        catch (Exception)
        {
            return null;
        }
    }

    // 이미 끝난 작업에 취소를 요청하면 InvalidOperationException이 난다.
    // 취소는 best-effort이므로 실패해도 기록만 하고 넘어간다.
    private static void CancelQuietly(IAsyncInfo operation, SetupLog log)
    {
        try
        {
            operation.Cancel();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            log.Error("설치 취소 요청 실패", ex);
        }
    }

    internal async Task<bool> LaunchAsync(PackageIdentity identity)
    {
        // Matches on name and publisher for the current user and takes the first match.
        var package = manager.FindPackagesForUser(string.Empty, identity.Name, identity.Publisher).FirstOrDefault();
        if (package is null)
            return false;

        var entries = await package.GetAppListEntriesAsync();
        // Prefers the entry whose AppUserModelId ends in "!App" and falls back to the first entry.
        // The method returns false when there is no entry or the launch reports failure.
        var entry = entries.FirstOrDefault(item => item.AppUserModelId.EndsWith("!App", StringComparison.OrdinalIgnoreCase))
            ?? entries.FirstOrDefault();
        return entry is not null && await entry.LaunchAsync();
    }
}
