/*
 * Turns ASP.NET Core model-state errors into a 400 response whose body is an object with an
 * "error" array of field/message pairs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Collections.Generic;
using System.Linq;

namespace test
{
    public class ModelStateValidator
    {
        public static IActionResult ValidateModelState(ActionContext context)
        {
            return ValidateModelState(context.ModelState);
        }
        public static IActionResult ValidateModelState(ModelStateDictionary ModelState)
        {
            // Keeps only entries that have errors and pairs each key with its messages; entries
            // without errors never appear in the output.
            var errors = from x in ModelState where x.Value.Errors.Count > 0 select new { x.Key, errors = from y in x.Value.Errors select y.ErrorMessage };

            var errList = new List<ErrorList>();
            // Flattens the groups: a key with two messages adds two ErrorList items, so a bad Pan
            // with one message yields a single {FieldName:"Pan", ErrorMessage:…}.
            foreach (var d in errors)
            {
                errList.AddRange(d.errors.Select(x => new ErrorList() { FieldName = d.Key, ErrorMessage = x }));
            }
            return new BadRequestObjectResult(new { error = errList });
        }
    }

    class ErrorList
    {
        public string FieldName { get; set; }
        public string ErrorMessage { get; set; }
    }
}
