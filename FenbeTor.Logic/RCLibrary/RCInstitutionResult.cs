/*
 * Holds a list of institutions, which starts out empty.
 */
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    public class RCInstitutionResult
    {
        public List<RCInstitution> institution = new List<RCInstitution>();
    }
}
