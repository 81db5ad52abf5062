/*
 * Turns an update-server registry DTO into indented JSON, leaving out properties whose value is
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Contracts.RemoteAgentUpdate
{
    public static class UpdateServerRegistryJsonPublisher
    {
        static readonly JsonSerializerOptions WriteOptions = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public static string Serialize(UpdateServerRegistryDto dto)
            => JsonSerializer.Serialize(dto, WriteOptions);
    }
}
