/*
 * Serializes a client's ids, names, PAN and Director App server details as indented JSON into one
 * file per client, then returns where it was written.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using test.Model;

namespace test.Business
{
    /// <summary>
    /// Writes a company's Director App settings to DirectorApp/&lt;ClientId&gt;.json under the content root.
    /// </summary>
    public class DirectorAppHelper
    {
        private string folderPath;

        public DirectorAppHelper(IWebHostEnvironment _env)
        {
            folderPath = Path.Combine(_env.ContentRootPath, "DirectorApp");
        }

        public async Task<(bool result, string fileName, string folderpath)> AddCompany(Client client)
        {
            // directorAppDetail must not be null, because the next line reads its fields.
            var d = client.directorAppDetail;
            var settings = new { client.ClientId, client.CName, client.Alias, client.Pan, d.serverType, d.serverId, d.credId, d.defaultUser };
            // The file is named after ClientId, so saving the same client again overwrites its
            // earlier file.
            string fileName = client.ClientId + ".json";
            Directory.CreateDirectory(folderPath);
            await File.WriteAllTextAsync(Path.Combine(folderPath, fileName), JsonConvert.SerializeObject(settings, Formatting.Indented));
            // The flag is always true; a failed write throws instead of returning false.
            return (true, fileName, folderPath);
        }
    }
}
