/*
 * Persistence contract for a workspace manifest and motion profiles under Root; profiles are saved
 * and deleted per game key.
 */
using System.Collections.Generic;

namespace Galtevex.Storage;

public interface IProfileStore
{
    string Root { get; }

    Models.Workspace LoadManifest();
    IEnumerable<Models.MotionProfile> LoadAllProfiles();
    void SaveManifest(Models.Workspace ws);
    void SaveProfile(Models.MotionProfile profile, string gameKey);
    void DeleteProfile(string profileId, string gameKey);
}
