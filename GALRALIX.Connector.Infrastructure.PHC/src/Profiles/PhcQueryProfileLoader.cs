using System.Text.Json;

namespace GALRALIX.Connector.Infrastructure.PHC.Profiles;

/// <summary>
/// Loads "&lt;ProfileName&gt;.json" from the profiles folder and refuses it unless the validator
/// accepts its SQL.
/// </summary>
public sealed class PhcQueryProfileLoader
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string profilesDir;
    private readonly PhcQueryProfileValidator validator;

    public PhcQueryProfileLoader(string profilesDir, PhcQueryProfileValidator validator)
    {
        this.profilesDir = profilesDir;
        this.validator = validator;
    }

    public async Task<PhcQueryProfile> LoadAsync(string profileName, CancellationToken ct)
    {
        // The name comes from the setup form, so it must stay a plain file name inside the folder.
        var name = profileName?.Trim() ?? string.Empty;
        if (name.Length == 0 || name != Path.GetFileName(name) || name.StartsWith('.'))
            throw new InvalidDataException($"Nome de perfil PHC inválido: '{profileName}'.");

        var path = Path.Combine(profilesDir, name + ".json");
        if (!File.Exists(path))
            throw new InvalidDataException($"O perfil PHC '{name}' não existe na pasta de perfis.");

        PhcQueryProfile? profile;
        await using (var stream = File.OpenRead(path))
        {
            try
            {
                profile = await JsonSerializer.DeserializeAsync<PhcQueryProfile>(stream, JsonOptions, ct);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException($"O perfil PHC '{name}' não é um JSON válido: {ex.Message}", ex);
            }
        }

        profile = (profile ?? throw new InvalidDataException($"O perfil PHC '{name}' está vazio.")) with { Name = name };
        validator.Validate(profile);
        return profile;
    }
}
