/*
 * Extends the base user model with a permission list, an imperial-distance flag and number
 * separators.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model.v2
{
    public class User : Model.User
    {
        public List<String> Permissions { get; set; }

        public Boolean UseImperialDistance { get; set; }

        public String GroupSeparator { get; set; }
        public String DecimalSeparator { get; set; }
    }
}
