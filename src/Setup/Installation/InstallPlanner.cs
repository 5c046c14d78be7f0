/*
 * Decides what an installer should do with a payload package, given the packages already
 * installed. Plan matches installed packages by name and splits them on the publisher. The
 * highest-versioned package from the payload's own publisher is compared with the payload to
 * choose an InstallState. Packages from other publishers are returned as conflicts. InstallPlan
 * then reports whether the plan changes the install or opens the existing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dramerel.App.Ivy.Setup.Installation {
    internal sealed record PackageIdentity(string Name, string Publisher, PackageVersion Version, string Architecture);

    internal sealed record InstalledPackage(
        string Name,
        string Publisher,
        PackageVersion Version,
        string Architecture,
        string FamilyName,
        bool IsDevelopmentMode);

    internal sealed record InstallPlan(
        InstallState State,
        InstalledPackage? Installed,
        IReadOnlyList<InstalledPackage> Conflicts) {
        /// <summary>
        /// Mutates and OpensInstalled never both hold; PublisherConflict sets neither.
        /// </summary>
        internal bool Mutates => State is InstallState.NotInstalled or InstallState.UpdateAvailable;
        internal bool OpensInstalled => State is InstallState.Current or InstallState.NewerInstalled;
    }

    internal static class InstallPlanner {
        internal static InstallPlan Plan(
            PackageIdentity payload,
            IEnumerable<InstalledPackage> installed) {
            // Names match ignoring case, but publishers match only with exact case, so a publisher
            // differing only in case counts as foreign.
            List<InstalledPackage> same = installed
                .Where(package => string.Equals(package.Name, payload.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When several same-publisher copies are installed, only the highest version is
            // compared with the payload.
            InstalledPackage? owned = same
                .Where(package => string.Equals(package.Publisher, payload.Publisher, StringComparison.Ordinal))
                .OrderByDescending(package => package.Version)
                .FirstOrDefault();
            List<InstalledPackage> foreign = same
                .Where(package => !string.Equals(package.Publisher, payload.Publisher, StringComparison.Ordinal))
                .ToList();

            // With no own-publisher package, any foreign match gives PublisherConflict, and
            // Installed is null.
            if (owned is null) {
                return new InstallPlan(
                    foreign.Count > 0 ? InstallState.PublisherConflict : InstallState.NotInstalled,
                    null,
                    foreign);
            }

            // A blocking foreign publisher only stops fresh installs and upgrades; Current and
            // NewerInstalled are returned even when conflicts exist.
            if (owned.Version < payload.Version) {
                // For example, an installed 1.0 against a 1.2 payload with any foreign match gives
                // PublisherConflict, but it still carries the owned package.
                return new InstallPlan(
                    foreign.Count > 0 ? InstallState.PublisherConflict : InstallState.UpdateAvailable,
                    owned,
                    foreign);
            }

            // Equal versions give Current, e.g. installed 1.2.0 against payload 1.2.0; an
            // installed 1.3.0 against 1.2.0 gives NewerInstalled.
            return new InstallPlan(
                owned.Version == payload.Version ? InstallState.Current : InstallState.NewerInstalled,
                owned,
                foreign);
        }
    }
}
