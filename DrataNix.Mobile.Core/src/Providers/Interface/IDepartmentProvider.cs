/*
 * Declares two parameterless members that return Department lists; no organisation id is passed
 * in.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v3;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IDepartmentProvider
    {
        List<Department> LoadForOrganisation();
        List<Department> GetDepartments();
    }
}
