/*
 * Works out the output variables a question or question grid produces and hands each one to an
 * abstract callback, together with its source text, generated name and final name. Subclasses
 * implement those callbacks. ProcessQuestion emits one output for a question with no domain.
 * Otherwise it emits one per non-text plain domain and one per flattened code for each select-many
 * code domain. ProcessQuestionGrid sends choice grids and question grids down separate paths,
 * which emit per row, per row and response code, or per row and column. Names get a prefix built
 * from enclosing loops, and a running index picks a user-supplied override name, if any, from a
 * newline-separated attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Callbacks fire in the same order the output index advances, so the Nth callback for a
    /// construct is matched with the Nth line of its user-specified names.
    /// </summary>
    public abstract class InstrumentOutputProcessorBase
    {
        protected abstract void ActOnNoResponseDomains(Question question, string source, string automaticName, string finalName);
        protected abstract void ActOnBasicResponseDomain(Question question, ResponseDomain domain, string source, string automaticName, string finalName);
        protected abstract void ActOnSelectManyMultipleChoice(Question question, Code code, string source, string automaticName, string finalName);
        protected abstract void ActOnChoiceGridOutput(QuestionGrid choiceGrid, CodeDomain responseDomain, Code row,
            string source, string automaticName, string finalName);
        protected abstract void ActOnSelectManyChoiceGridOutput(QuestionGrid choiceGrid, Code dimensionRow, Code responseCode,
            string source, string automaticName, string finalName);
        protected abstract void ActOnQuestionGridOutput(QuestionGrid questionGrid, Code row, int columnIndex, ResponseDomain columnDomain,
            string source, string automaticName, string finalName);

        /// <summary>
        /// Because it is static, setting it changes names for every processor at once. When true,
        /// the question or grid name is dropped from select-many, choice-grid and question-grid
        /// names. Plain domains and questions with no domain still use the question name.
        /// </summary>
        public static bool OmitPrefixFromOutputNames { get; set; }

        public void ProcessQuestion(ActivityBase construct, Question question, List<ActivityBase> parents)
        {
            // A null question produces no callbacks at all.
            if (question == null) return;
            var rosterPrefix = GetRosterPrefix(parents);

            // Get the output names if any
            string outputNameString = construct.GetUserAttribute("renbetra:UserSpecifiedOutputNames")?.Value;

            int outputIndex = 0;
            // A question with no response domain reports one output named after the question,
            // always at index 0.
            if (question.ResponseDomains.Count == 0)
            {
                // A question, without a response domain
                string autoOutputName = question.ItemName.Best;
                autoOutputName = this.ModifyOutputNameForRoster(autoOutputName, rosterPrefix);
                string outputName = GetFinalName(outputIndex, autoOutputName, outputNameString);
                string sourceText = question.ItemName.Best;
                this.ActOnNoResponseDomains(question, sourceText, autoOutputName, outputName);
                return;
            }
            else
            {
                // Deal with any response domains

                foreach (var responseDomain in question.ResponseDomains)
                {
                    // Text responses produce no output and do not advance the index.
                    if (responseDomain is ResponseText) continue;

                    CodeDomain codeDomain = responseDomain as CodeDomain;
                    // A code domain with any choice type other than SelectOne expands into one
                    // output per code. A SelectOne code domain falls into the plain branch and
                    // gives a single output.
                    if (codeDomain != null && codeDomain.MultipleChoiceType != MultipleChoiceType.SelectOne)
                    {
                        // Select many
                        if (codeDomain.Codes != null)
                        {
                            // Codes come from GetFlattenedCodes here, whereas the grid paths
                            // iterate Codes.Codes directly.
                            foreach (var code in codeDomain.Codes.GetFlattenedCodes())
                            {
                                string autoOutputName = GetNameForSelectManyMultipleChoice(question.ItemName.Best, code);
                                autoOutputName = this.ModifyOutputNameForRoster(autoOutputName, rosterPrefix);
                                string outputName = GetFinalName(outputIndex, autoOutputName, outputNameString);
                                // For question 'Q1' and a code whose ToString gives 'Yes', the
                                // source text is 'Q1', a newline, then 'Choice: Yes'.
                                string sourceText = question.ItemName.Best + "\nChoice: " + code.ToString();
                                this.ActOnSelectManyMultipleChoice(question, code, sourceText, autoOutputName, outputName);
                                outputIndex++;
                            }
                        }
                    }
                    else
                    {
                        // Basic response domain.
                        string autoOutputName = GetNameForBasicResponseDomain(question.ItemName.Best);
                        autoOutputName = this.ModifyOutputNameForRoster(autoOutputName, rosterPrefix);
                        // The suffix is added after the roster prefix whenever any code is
                        // attached to the domain. For example, prefix 'hh' and question 'Q5' give
                        // 'hh.Q5_other'.
                        var specifyOtherItems = responseDomain.AttachedToCodes.Any();
                        if (specifyOtherItems) autoOutputName += "_other";
                        string outputName = GetFinalName(outputIndex, autoOutputName, outputNameString);
                        string sourceText = question.ItemName.Best;
                        this.ActOnBasicResponseDomain(question, responseDomain, sourceText, autoOutputName, outputName);
                        outputIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// A null, empty or whitespace prefix leaves the name unchanged. Otherwise the two are
        /// joined with a dot, so 'roster1' and 'Q3' give 'roster1.Q3'.
        /// </summary>
        private string ModifyOutputNameForRoster(string outputName, string rosterPrefix)
        {
            string newName = outputName;
            if (!string.IsNullOrWhiteSpace(rosterPrefix))
            {
                newName = rosterPrefix + "." + outputName;
            }
            return newName;
        }

        /// <summary>
        /// Concatenates, in parents-list order and with no separator, the name of each
        /// CustomLoopActivity among the parents. A loop without a name gets 'roster' plus its
        /// 1-based position among the loops, and named loops also advance that counter. For
        /// example, loop 'hh' followed by an unnamed loop gives 'hhroster2'. Parents that are not
        /// loops are ignored, and an empty result means no prefix.
        /// </summary>
        private static string GetRosterPrefix(List<ActivityBase> parents)
        {
            string rosterPrefix = string.Empty;

            int unnamedRosterIndex = 0;

            foreach (var loop in parents.OfType<CustomLoopActivity>())
            {
                ++unnamedRosterIndex;
                rosterPrefix += !string.IsNullOrWhiteSpace(loop.ItemName.Best) ? loop.ItemName.Best : "roster" + unnamedRosterIndex;
                
            }

            return rosterPrefix;
        }

        public void ProcessQuestionGrid(ActivityBase construct, QuestionGrid questionGrid, List<ActivityBase> parents)
        {
            if (questionGrid == null) return;

            var rosterPrefix = GetRosterPrefix(parents);

            // Grids of any other QuestionGridType produce no callbacks.
            if (questionGrid.QuestionGridType == QuestionGridType.ChoiceGrid)
            {
                ProcessChoiceGrid(construct, questionGrid, rosterPrefix);
            }
            else if (questionGrid.QuestionGridType == QuestionGridType.QuestionGrid)
            {
                ProcessOtherQuestionGrid(construct, questionGrid, rosterPrefix);
            }


        }

        private void ProcessChoiceGrid(ActivityBase construct, QuestionGrid choiceGrid, string rosterPrefix)
        {
            // A choice grid has a dimension, generally the rows that runs down the side; and a set of 
            // response domains, that can be anywhere in the grid. The total output is the product of the codes
            // in the dimension, and the response codes in the response domain. 

            var dimension = choiceGrid.Dimensions.FirstOrDefault();
            // Only the first dimension and the first response domain are used. The grid reports
            // nothing unless the dimension has codes and the response domain is a code domain with
            // codes.
            if (dimension == null || dimension.CodeDomain == null || dimension.CodeDomain.Codes == null) return;

            var responseCodeDomain = choiceGrid.ResponseDomains.FirstOrDefault() as CodeDomain;

            if (responseCodeDomain == null || responseCodeDomain.Codes == null) return;

            // For single choice, the output is the product of the dimension codes times the response codes.
            string outputNameString = construct.GetUserAttribute("renbetra:UserSpecifiedOutputNames")?.Value;

            int outputIndex = 0;
            // SelectOne gives one output per row code. Any other choice type gives rows times
            // response codes, numbered row by row, so 4 rows and 3 choices give outputs 0 to 11.
            if (responseCodeDomain.MultipleChoiceType == MultipleChoiceType.SelectOne)
            {

                // The dimension's Codes is null-checked above, as in the question grid
                // path.
                foreach (var gridRowCode in dimension.CodeDomain.Codes.Codes)
                {
                    string autoOutputName = GetNameForChoiceGridOutput(choiceGrid.ItemName.Best, gridRowCode);
                    autoOutputName = this.ModifyOutputNameForRoster(autoOutputName, rosterPrefix);
                    string outputName = GetFinalName(outputIndex, autoOutputName, outputNameString);
                    // The source text names the grid, then the row code's ToString on a new line.
                    string sourceText = choiceGrid.ItemName.Best + "\nRow: " + gridRowCode.ToString();
                    this.ActOnChoiceGridOutput(choiceGrid, responseCodeDomain, gridRowCode, sourceText, autoOutputName, outputName);
                    outputIndex++;
                }

            }
            else
            {
                // Select many.
                // For select many, the output is the product of dimension codes times the response codes.
                // First the product of gridRowCodes, then the product of the response codes for each of them.
                foreach (var gridRowCode in dimension.CodeDomain.Codes.Codes)
                {
                    foreach (var responseCode in responseCodeDomain.Codes.Codes)
                    {
                        // Each name combines row and response, e.g. 'G_Car_2' for grid 'G', row
                        // category 'Car' and response value '2', or 'Car_2' when the prefix is
                        // omitted.
                        string autoOutputName = GetNameForSelectManyChoiceGridOutput(choiceGrid.ItemName.Best, gridRowCode, responseCode);
                        autoOutputName = this.ModifyOutputNameForRoster(autoOutputName, rosterPrefix);
                        string outputName = GetFinalName(outputIndex, autoOutputName, outputNameString);
                        string sourceText = choiceGrid.ItemName.Best + "\nRow: " + gridRowCode.ToString() + "\nChoice: " + responseCode.ToString();
                        this.ActOnSelectManyChoiceGridOutput(choiceGrid, gridRowCode, responseCode, sourceText, autoOutputName, outputName);
                        outputIndex++;
                    }
                }

            }
        }

        private void ProcessOtherQuestionGrid(ActivityBase construct, QuestionGrid questionGrid, string rosterPrefix)
        {
            // A question grid has a dimension, generally the rows that runs down the side; and a set of 
            // response domains, that are in the columns. The total output is the product of the codes
            // in the dimension, and the response domains

            var dimension = questionGrid.Dimensions.FirstOrDefault();
            // Only the first dimension is used; without it, or without its code domain, nothing is
            // reported.
            if (dimension == null || dimension.CodeDomain == null) return;

            string outputNameString = construct.GetUserAttribute("renbetra:UserSpecifiedOutputNames")?.Value;

            int outputIndex = 0;


            if (dimension.CodeDomain.Codes != null)
            {
                // The column index is 1-based and restarts for each row, while outputIndex keeps
                // counting across rows. With 3 columns, the second row's outputs take indexes 3 to
                // 5.
                foreach (var gridRowCode in dimension.CodeDomain.Codes.Codes)
                {
                    int columnIndex = 0;
                    foreach (var domain in questionGrid.ResponseDomains)
                    {
                        columnIndex++;
                        // Here a blank label is replaced by the column number for the source text
                        // only. The generated name applies the same fallback separately, after
                        // removing spaces.
                        string columnName = domain.Label.Best;
                        if (string.IsNullOrWhiteSpace(columnName)) columnName = columnIndex.ToString();
                        // Column is a response domain
                        string autoOutputName = GetNameForQuestionGrid(questionGrid.ItemName.Best, gridRowCode, domain, columnIndex);
                        autoOutputName = this.ModifyOutputNameForRoster(autoOutputName, rosterPrefix);
                        string outputName = GetFinalName(outputIndex, autoOutputName, outputNameString);
                        string sourceText = questionGrid.ItemName.Best + "\nRow: " + gridRowCode.ToString() + "\nColumn: " + columnName;
                        this.ActOnQuestionGridOutput(questionGrid, gridRowCode, columnIndex, domain, sourceText, autoOutputName, outputName);
                        outputIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// User names are matched by position, one per line. An empty attribute, or an index past
        /// the last line, falls back to the automatic name. A blank line inside the list is
        /// returned as is, so 'a\n\nc' gives an empty name for index 1.
        /// </summary>
        private string GetFinalName(int outputIndex, string automaticName, string userSpecifiedNames)
        {
            if (string.IsNullOrWhiteSpace(userSpecifiedNames)) return automaticName;

            var names = userSpecifiedNames.Split('\n');
            if (outputIndex >= names.Length) return automaticName;

            return names[outputIndex];
        }

        /// <summary>
        /// Plain response domains use the question name unchanged, whatever
        /// OmitPrefixFromOutputNames says.
        /// </summary>
        private string GetNameForBasicResponseDomain(string questionName)
        {
            return questionName;
        }

        /// <summary>
        /// The choice part is the code's category name when that is not blank, else the code value.
        /// Question 'Q2' with category 'Red' gives 'Q2_Red', or 'Red' when the prefix is omitted.
        /// </summary>
        private string GetNameForSelectManyMultipleChoice(string questionName, Code code)
        {
            string choiceName = code.Value;
            if (!string.IsNullOrWhiteSpace(code.Category?.ItemName.Best))
            {
                choiceName = code.Category.ItemName.Best;
            }

            if (!OmitPrefixFromOutputNames)
            {
                return questionName + "_" + choiceName;
            }
            else
            {
                return choiceName;
            }
        }

        /// <summary>
        /// Row and response each take their category name when present, else their code value, with
        /// the same rule as single choices.
        /// </summary>
        private string GetNameForSelectManyChoiceGridOutput(string gridName, Code dimensionRowCode, Code responseCode)
        {
            string rowValue = dimensionRowCode.Value;
            if (!string.IsNullOrWhiteSpace(dimensionRowCode.Category?.ItemName.Best))
            {
                rowValue = dimensionRowCode.Category.ItemName.Best;
            }

            string responseValue = responseCode.Value;
            if (!string.IsNullOrWhiteSpace(responseCode.Category?.ItemName.Best))
            {
                responseValue = responseCode.Category.ItemName.Best;
            }
            if (!OmitPrefixFromOutputNames)
            {
                return $"{gridName}_{rowValue}_{responseValue}";
            }
            else
            {
                return rowValue + "_" + responseValue;
            }
        }

        /// <summary>
        /// This uses the same category-or-value rule as select-many questions, naming one output
        /// per grid row.
        /// </summary>
        private string GetNameForChoiceGridOutput(string gridName, Code code)
        {
            string outputName = gridName;

            string choiceName = code.Value;
            if (!string.IsNullOrWhiteSpace(code.Category?.ItemName.Best))
            {
                choiceName = code.Category.ItemName.Best;
            }

            if (!OmitPrefixFromOutputNames)
            {
                return outputName + "_" + choiceName;
            }
            else
            {
                return choiceName;
            }
        }

        /// <summary>
        /// The column part strips spaces from the label and falls back to the 1-based column index
        /// when blank. Grid 'G', row value '1' and label 'Per week' give 'G_1_Perweek', and an
        /// unlabeled third column gives 'G_1_3'.
        /// </summary>
        private string GetNameForQuestionGrid(string gridName, Code rowCode, ResponseDomain columnDomain, int columnIndex)
        {
            string outputName = gridName;

            string rowName = rowCode.Value;
            if (!string.IsNullOrWhiteSpace(rowCode.Category?.ItemName.Best))
            {
                rowName = rowCode.Category.ItemName.Best;
            }

            string columnName = columnDomain.Label.Best.Replace(" ", "");
            if(string.IsNullOrWhiteSpace(columnName))
            {
                columnName = columnIndex.ToString();
            }

            if (!OmitPrefixFromOutputNames)
            {
                return $"{outputName}_{rowName}_{columnName}";
            }
            else
            {
                return rowName + "_" + columnName;
            }
        }
    }
}
