/*
 * Carries one source partner number, a read-only list of target partner numbers, and three flags,
 * all false by default, choosing which configuration parts to copy.
 */
using System.Collections.Generic;

namespace RuleConfiguration.Commands
{
    public class CloneConfigurationCommand
    {
        public string SourcePartnerNr { get; set; }

        public IReadOnlyList<string> TargetPartnerNrList { get; set; }

        public bool CloneFormula { get; set; }

        public bool CloneEditableStatus { get; set; }
        
        public bool CloneContractTypeConfiguration { get; set; }
    }
}
