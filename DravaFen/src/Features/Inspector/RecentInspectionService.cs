/*
 * Holds the persisted list of inspection directories, with an Id key and a JSON constructor for
 * the settings store. ApplySettingsAsync replaces the list with the contents of another instance.
 */
using Newtonsoft.Json;
using SoldeNia.Standard.Attributes;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using SymeBex.Interfaces;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    [Obfuscation(Exclude = true)]
    public class RecentInspectionService : ISetting, IId
    {
        public List<string> RecentInspections { get; } = new List<string>();

        [JsonConstructor]
        public RecentInspectionService(int id)
        {
            Id = id;
        }

        [PrimaryKey]
        public int Id { get; set; }

        public void AddRecentInspection(string directory)
        {
            // Duplicates are skipped by exact, case-sensitive match, so an existing entry keeps
            // its original position.
            if (!RecentInspections.Contains(directory))
            {
                RecentInspections.Add(directory);
            }
        }

        public async Task ApplySettingsAsync(object clone)
        {
            // Copied to an array before Clear, so applying an instance to itself does not empty
            // the list.
            var recentInspections = (clone as RecentInspectionService).RecentInspections.ToArray();
            RecentInspections.Clear();
            RecentInspections.AddRange(recentInspections);
        }

        public void RemoveRecentInspection(string directory)
        {
			// Remove deletes only the first match, which is enough because AddRecentInspection
			// keeps entries unique.
			if (RecentInspections.Contains(directory))
			{
				RecentInspections.Remove(directory);
            }
		}
    }
}
