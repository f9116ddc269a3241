namespace Ixvoria.Renbetra.Model.Ddi;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

/// <summary>
/// How values add up over time or groups; Unspecified is the default (0) and marks an unset value.
/// </summary>
public enum AdditivityType : int
{
    /// <summary>
    /// NULL, do not use
    /// </summary>
    Unspecified,
    /// <summary>
    /// The data measures a value at a particular point in time, i.e. a level.  Examples of “stock” measures are level of national debt or household income.
    /// </summary>
    Stock,
    /// <summary>
    /// The data measures over a set period, i.e. a rate.  An example is national product.
    /// </summary>
    Flow,
    /// <summary>
    /// The data is ratio, percentage, index, rate, or price data.  This data is neither additive or non-additive. 
    /// </summary>
    NonAdditive
}

/// <summary>
/// Identifies the method of aggregation.
/// </summary>
public enum AggregationMethodType : int
{
    /// <summary>
    /// NULL, do not use
    /// </summary>
    Unspecified,
    /// <summary>
    /// The summation of quantitative values. Used in RepresentedVariable in to provide additional semantic information to automated agents when they make use of associated data.
    /// </summary>
    Sum,
    /// <summary>
    /// The average of quantitative values. Used in RepresentedVariable to provide additional semantic information to automated agents when they make use of associated data.
    /// </summary>
    Average,
    /// <summary>
    /// Enumerates the number of items into a bucket (used for counting items based on their value). Used in RepresentedVariable.
    /// </summary>
    Count,
    /// <summary>
    /// Returns the item with the highest number of occurrences for a categorical value. Used in RepresentedVariable.
    /// </summary>
    Mode,
    /// <summary>
    /// Returns the value at the approximate mid-point (the 50th percentile) for a set of ordered quantitative or ordinal categorical values. If an exact mid-point cannot be identified (where there is an even number), the lower mid-point will be selected. Used in RepresentedVariable.
    /// </summary>
    Median,
    /// <summary>
    /// Returns the maximum value. Used in RepresentedVariable.
    /// </summary>
    Maximum,
    /// <summary>
    /// Returns the minimum value. Used in RepresentedVariable.
    /// </summary>
    Minimum,
    /// <summary>
    /// Returns the converted value relative to 100 (sum up to 100)
    /// </summary>
    Percent,
    /// <summary>
    /// Returns the value based on the running total of ordered frequency counts (sum up to the frequency count of the total)
    /// </summary>
    CumulativePercent,
    /// <summary>
    /// Returns the value found at k% from the bottom of an ordered list of quantitative values. Example: PercentileRank.93 would return a 0.04 for the value significant in 7% of the cases for course grades ranked highest to lowest.
    /// </summary>
    PercentileRank
}

/// <summary>
/// The definition of the type of boolean expression used in a criteria.
/// </summary>
public enum BooleanType : int
{
    /// <summary>
    /// No condition
    /// </summary>
    None,
    /// <summary>
    /// And operation
    /// </summary>
    And,
    /// <summary>
    /// Or operation
    /// </summary>
    Or
}

/// <summary>
/// Specifies the type of measurement relation between the categories.
/// </summary>
public enum CategoryRelation : int
{
    /// <summary>
    /// Unidentified level of measurement.
    /// </summary>
    Unspecified,
    /// <summary>
    /// Identifies categories with no inherent order.
    /// </summary>
    Nominal,
    /// <summary>
    /// Identifies categories with an order.
    /// </summary>
    Ordinal,
    /// <summary>
    /// Identifies categories with an inherent order based on distance between two values.
    /// </summary>
    Interval,
    /// <summary>
    /// Identifies categories that are Interval, but that also have a meaningful zero.
    /// </summary>
    Ratio,
    /// <summary>
    /// It may be represented by a number line with no breaking points in the line. This would include any set of real numbers. For ordinal and nominal levels of measurement, an uncategorized range is necessarily left out when defining the level of measurement. This includes real numbers, decimal numbers, and continuous scales.
    /// </summary>
    Continuous,

    /// <summary>
    /// The level is not given or not known.
    /// </summary>
    UnspecifiedOrUnknown = Unspecified,

    /// <summary>
    /// No level applies.
    /// </summary>
    NotApplicable = Unspecified,

    /// <summary>
    /// No relation between the categories is given.
    /// </summary>
    NoRelation = Unspecified,
}

/// <summary>
/// Identifies the type of statistic being reported.
/// </summary>
public enum CategoryStatisticType : int
{
    /// <summary>
    /// Frequency of the category in the data set.
    /// </summary>
    Frequency,
    /// <summary>
    /// Frequency of the category represented as a percent.
    /// </summary>
    Percent,
    /// <summary>
    /// Frequency of the bi-variate category that is catalogued. For example, if there is a binary yes/no variable, and a categorical race variable, the cross tabulation would only record the frequency in the cases where two categories were found: combining yes and 'Asian American' and the other cross-tabulation possibilities.
    /// </summary>
    CrossTabulation,
    /// <summary>
    /// Records the number of valid cases.
    /// </summary>
    ValidCases,
    /// <summary>
    /// Records the number of invalid cases.
    /// </summary>
    InvalidCases,
    /// <summary>
    /// Returns the minimum value.
    /// </summary>
    Minimum,
    /// <summary>
    /// Returns the maximum value.
    /// </summary>
    Maximum,
    /// <summary>
    /// Returns the standard deviation.
    /// </summary>
    StandardDeviation,
    /// <summary>
    /// The running total of the category frequencies.
    /// </summary>
    CumulativePercent,
    /// <summary>
    /// Allows an open coded (user defined) method. Use if the predefined list of methods does not adequately handle a particular statistic.
    /// </summary>
    UseOther
}

/// <summary>
/// Provides the definition to be used in determining if the value would 'pass' the boolean test or not (used in criteria).
/// </summary>
public enum ComparisonType : int
{
    /// <summary>
    /// Equal to
    /// </summary>
    Equal,
    /// <summary>
    /// Greater than
    /// </summary>
    GreaterThan,
    /// <summary>
    /// Less than
    /// </summary>
    LessThan,
    /// <summary>
    /// Greater than or equal to
    /// </summary>
    GreaterThanOrEqual,
    /// <summary>
    /// Less than or equal to
    /// </summary>
    LessThanOrEqual,
    /// <summary>
    /// Not equal
    /// </summary>
    NotEqual
}

/// <summary>
/// The relationship between data sets in a data set group
/// </summary>
public enum DataSetGroupRelationship : int
{
    /// <summary>
    /// No Specified Relationship
    /// </summary>
    NoSpecifiedRelationship,
    /// <summary>
    /// A single data file seen as the data product from a larger data collection
    /// </summary>
    SingleDataFileFromADataCollection,
    /// <summary>
    /// Identifies a set of multiple 'field datasets' representing substantially the same variables, but each being derived from a different physical data collection (e.g., a special surveys). Such field datasets often use similar or identical instruments to survey identical or similar universes.
    /// </summary>
    MultipleDataProductsFromSingleDataCollection,
    /// <summary>
    /// Integration of Multiple Data Sets Created by merging together multiple datasets. The data might be integrated 'across' or 'down' depending on the composition of the underlying data files.
    /// </summary>
    IntegrationOfMultipoleDataSets,
    /// <summary>
    /// Multiple data files from different data collections
    /// </summary>
    MultipleDataFilesFromDifferentDataCollections,

    /// <summary>
    /// No relationship is given; written as no attribute.
    /// </summary>
    None = NoSpecifiedRelationship,
}

/// <summary>
/// An identifiable item that takes input parameters, produces output parameters and binds them to
/// others.
/// </summary>
public interface IBindable : IIdentifiable, IHasCustomFields
{
    ObservableCollection<Parameter> InParameters { get; }

    ObservableCollection<Parameter> OutParameters { get; }

    ObservableCollection<Binding> Bindings { get; }
}

/// <summary>
/// An item that can carry a coverage; null means none is given.
/// </summary>
public interface IHasCoverage
{
    /// <summary>  
    /// A reference to universe that is represented as a range of physical coordinates.  
    /// For example, the geographic or temporal area covered by this geographic universe.  
    /// </summary>  
    Coverage? Coverage { get; set; }
}

/// <summary>
/// A versionable group with its items and subgroups exposed as untyped lists, plus the element
/// types they hold.
/// </summary>
public interface IVersionableGroup : IVersionable, IIdentifiable, IHasCustomFields, IVisitable, IDescribable
{
    Guid ChildGroupType { get; }

    Guid ChildItemType { get; }

    Concept Concept { get; set; }

    ObservableCollection<CodeValue> Keywords { get; set; }

    ObservableCollection<CodeValue> Subjects { get; set; }

    CodeValue TypeOfGroup { get; set; }

    ObservableCollection<Universe> Universes { get; set; }

    IList ItemsList { get; }

    IList ChildGroupsList { get; }
}

/// <summary>
/// String names of date and time formats; kept as constants, so the text itself is what is stored
/// and compared.
/// </summary>
public static class DateTimeType
{
    /// <summary>
    /// Date and time of day
    /// </summary>
    public const string DateTime = "DateTime";
    /// <summary>
    /// A specific day
    /// </summary>
    public const string Date = "Date";
    /// <summary>
    /// A time of day
    /// </summary>
    public const string Time = "Time";
    /// <summary>
    /// Only a year is specified
    /// </summary>
    public const string Year = "Year";
    /// <summary>
    /// Only a month is specified.
    /// </summary>
    public const string Month = "Month";
    /// <summary>
    /// Only a day is specified (from Schema)
    /// </summary>
    public const string Day = "Day";
    /// <summary>
    /// Only a day and month are specified with no year (from Schema)
    /// </summary>
    public const string MonthDay = "MonthDay";
    /// <summary>
    /// Month and year (from Schema).
    /// </summary>
    public const string YearMonth = "YearMonth";
    /// <summary>
    /// A duration, e.g. P6MT4H2M16S = 6 months, 4 hours, 2 minutes and 16 seconds after P drops the time of day components after the T. See ISO 8601.
    /// </summary>
    public const string Duration = "Duration";
    /// <summary>
    /// Timespans cannot be displayed simply by presenting time of day; this type is for intervals such as 2003-01-20T00:02:45/P3H5M10.2S which indicates a span starting at 12:02 AM and lasting for 3 hours, 5 minutes, and 10.2 seconds.
    /// </summary>
    public const string Timespan = "Timespan";
}

/// <summary>
/// Allowable types of delimiters.
/// </summary>
public enum DelimiterType : int
{
    /// <summary>
    /// No delimiter
    /// </summary>
    Empty,
    /// <summary>
    /// Space delimiter
    /// </summary>
    Space,
    /// <summary>
    /// Tab delimiter
    /// </summary>
    Tab,
    /// <summary>
    /// Comma delimiter
    /// </summary>
    Comma,
    /// <summary>
    /// Semicolon delimiter
    /// </summary>
    Semicolon,
    /// <summary>
    /// Colon delimiter
    /// </summary>
    Colon,
    /// <summary>
    /// Pipe (vertical bar) delimiter
    /// </summary>
    Pipe,
    /// <summary>
    /// Other type delimiter
    /// </summary>
    Other
}

/// <summary>
/// What a fingerprint is taken over; values are set explicitly so stored numbers stay fixed if
/// members are reordered.
/// </summary>
public enum FingerprintContent : int
{
    /// <summary>
    /// The data content.
    /// </summary>
    Data = 0,
    /// <summary>
    /// The file containing the data content. This will also include any headers.
    /// </summary>
    DataFile = 1
}

/// <summary>
/// The relationship between geographies in a geography group
/// </summary>
public enum GeographyGroupRelationship : int
{
    /// <summary>
    /// No Specified Relationship
    /// </summary>
    NoSpecifiedRelationship,
    /// <summary>
    /// The same geography surveyed multiple times; e.g. same nation state at different time periods
    /// </summary>
    SingleGeographySurveyedMultipleTimes,
    /// <summary>
    /// A single geography surveyed once; e.g. a survey of a single university.
    /// </summary>
    SingleGeographySurveyedOnce,
    /// <summary>
    /// The geography is surveyed continuously changing over time. This is different from different geographies being surveyed each time.  This represents a continuous sampling over longer geography.
    /// </summary>
    RollingGeography,
    /// <summary>
    /// Different collection geographies are surveyed over time; however, the aggregation of the geography is the same.  Some examples are different samples or primary sampling units being surveyed for national labor force survey; comparative surveys of different nations. An example is the demographic and health surveys.
    /// </summary>
    DifferentGeographyEachSurvey,

    /// <summary>
    /// No relationship is given; written as no attribute.
    /// </summary>
    None = NoSpecifiedRelationship,
}

/// <summary>
/// The relationship between Instrument Schemes
/// </summary>
public enum InstrumentGroupRelationship : int
{
    /// <summary>
    /// No Specified Relationship.
    /// </summary>
    NoSpecifiedRelationship,
    /// <summary>
    /// A single Instrument Scheme.
    /// </summary>
    Single,
    /// <summary>
    /// A collection of Instrument Schemes designed for different subpopulations that are integrated.  These are independent; however, there is a common data format and/or shared embedded groups or items.
    /// </summary>
    MultipleIntegratedSetForDifferentSubpopulations,
    /// <summary>
    /// A Multiple base instrument where there is a base scheme that has a set of common questions along with other variations that focus on different items.  An example would be a survey about interaction with police that has a set of common items and subsequent schemes that ask more details about each of those interactions.
    /// </summary>
    MultipleBaseWithTopicalChanges,

    /// <summary>
    /// No relationship is given; written as no attribute.
    /// </summary>
    None = NoSpecifiedRelationship,
}

/// <summary>
/// Provides the parameter type
/// </summary>
public enum InstrumentParameterType : int
{
    /// <summary>
    /// Unknown.
    /// </summary>   
    Unknown,
    /// <summary>
    /// Input
    /// </summary>
    In,
    /// <summary>
    /// Output
    /// </summary>    
    Out
}

/// <summary>
/// Allowable types of iteration counts.
/// </summary>
public enum IterationCountType : int
{
    /// <summary>
    /// Indicates a fixed number of iterations
    /// </summary>
    Fixed,
    /// <summary>
    /// The number of iterations will be based on the evaluation of a control construct.
    /// </summary>
    Dynamic
}

/// <summary>
/// This characterizes the relationship of the translations and originals.
/// </summary>
public enum LanguageGroupRelationship : int
{
    /// <summary>
    /// No Formal Relationship
    /// </summary>
    NoFormalRelationship,
    /// <summary>
    /// A single language.
    /// </summary>
    SingleLanguage,
    /// <summary>
    /// All original languages and all offspring translations are combined and for each of the languages in the group. No 'source' languages were used from outside of the group. Mapping between languages is one to one.
    /// </summary>
    AllOriginalLanguagesWithFullLanguageEquivalence,
    /// <summary>
    /// An original group of items, and one translation of those items. Language to language mapping is one to one. All the questions from the original are in the translation and vice versa.
    /// </summary>
    OriginalLanguagesPlusTranslationWithFullLanguageEquivalence,
    /// <summary>
    /// If all the items from the original language are in the translation, which is based on a source that is not included in the group, language mapping is one to one.
    /// </summary>
    TranslationsFromExternalOriginalFullLanguageEquivalence,
    /// <summary>
    /// If all the items from the original language are in the translation, which is based on a source that is not included in the group, but the source is not linked to the group and does have full equivalence.
    /// </summary>
    TranslationsFromANonIncludedOriginalAndHaveFullLanguageEquivalence,
    /// <summary>
    /// An original group of items, and one translations of those items. Language to language mapping is many to many. There are some questions from the original that are not in the translation (added items) and vice versa (omitted items).
    /// </summary>
    OriginalLanguagesPlusTranslationsWithPartialRelationship,
    /// <summary>
    /// If some of the items from the original language are in the translation, which is based on a source that is not included in the group, language mapping is one to one.
    /// </summary>
    TranslationsFromExternalOriginalPartialRelationships,

    /// <summary>
    /// No relationship is given; written as no attribute.
    /// </summary>
    None = NoFormalRelationship,
}

/// <summary>
/// Provides information on the layout display.
/// </summary>
public enum MultipleChoiceLayout : int
{
    /// <summary>
    /// This provides arrangement layout from the top to the bottom as you read it from left to right.
    /// </summary>
    Vertical,
    /// <summary>
    /// This provides arrangement layout from left to right on one row. The number of rows is indeterminant and is based on some logic (i.e. as the line becomes too long it wraps).
    /// </summary>
    Horizontal,
    /// <summary>
    /// Displays all possible values in a dropdown box.
    /// </summary>
    DropDownList,
    /// <summary>
    /// Specifies 1 to 5 relationship, very negative to very positive.
    /// </summary>
    Likert,
    /// <summary>
    /// Displays the options as buttons that works as check boxes.
    /// </summary>
    PushButtons
}

/// <summary>
/// Identifies the type of answer or response expected.
/// </summary>
public enum MultipleChoiceType : int
{
    /// <summary>
    /// One response only may be selected.
    /// </summary>
    SelectOne,
    /// <summary>
    /// All applicable values may be selected.
    /// </summary>
    SelectAllThatApply,
    /// <summary>
    /// Up to n item(s) may be selected, where n will be specified in the form Max, Min, or Exactly.
    /// </summary>
    SelectUpToN
}

/// <summary>
/// Specifies an origin of the referenced multiple response value.
/// </summary>
public enum MultipleResponseDomainType : int
{
    /// <summary>
    /// Content value of subject: Type of Multiple Response domain that captures the respondent’s one choice among several alternatives.  Used to support CASES (Computer Assisted Self-administered Education Systems).
    /// </summary>
    One,
    /// <summary>
    /// Content value of subject: Type of Multiple Response domain that captures the respondent’s one or more choices among several alternatives.   Used to support CASES (Computer Assisted Self-administered Education Systems).
    /// </summary>
    Some,
    /// <summary>
    /// Content value of subject: Type of Multiple Response domain that captures whether or not the respondent answer to all alternatives.  Used to support CASES (Computer Assisted Self-administered Education Systems).
    /// </summary>
    All,

    /// <summary>
    /// One choice among the alternatives.
    /// </summary>
    Any = One,

    /// <summary>
    /// One choice among the alternatives.
    /// </summary>
    MultipleResponse = One,

    /// <summary>
    /// One choice among the alternatives.
    /// </summary>
    Simple = One,
}

/// <summary>
/// The different types of valid Numeric values.
/// </summary>
public static class NumericType
{
    /// <summary>
    /// An unlimited length decimal number with no fractional part.
    /// </summary>
    public const string BigInteger = "BigInteger";
    /// <summary>
    /// A whole number within plus or minus 2,147,483,647
    /// </summary>
    public const string Integer = "Integer";
    /// <summary>
    /// A whole number within plus or minus 9,223,372,036,854,775,807
    /// </summary>
    public const string Long = "Long";
    /// <summary>
    /// A whole number within plus or minus 32767
    /// </summary>
    public const string Short = "Short";
    /// <summary>
    /// A number that has decimal places (e.g. any number that is not an integer).
    /// </summary>
    public const string Decimal = "Decimal";
    /// <summary>
    /// A number within ±3.402823e38 (IEEE 754).
    /// </summary>
    public const string Float = "Float";
    /// <summary>
    /// A number within ±1.79769E+308 (IEEE 754).
    /// </summary>
    public const string Double = "Double";
    /// <summary>
    ///(Deprecated) A non-negative count such as the number of people or cars. For grouped data, use Integer. This has been deprecated because it is redundant with the constraints in Integer.
    /// </summary>
    public const string Count = "Count";
    /// <summary>
    /// A positively increasing number (e.g. used for ID numbers).
    /// </summary>
    public const string Incremental = "Incremental";
}

/// <summary>
/// Operators for criteria; None is the default (0). Its numbers differ from ComparisonType, so
/// values cannot be cast between the two.
/// </summary>
public enum OperatorType : int
{
    /// <summary>
    /// No operation specified.
    /// </summary>
    None,
    /// <summary>
    /// Equal operation
    /// </summary>
    Equal,
    /// <summary>
    /// Not Equal operation
    /// </summary>
    NotEqual,
    /// <summary>
    /// Greater than operation
    /// </summary>
    GreaterThan,
    /// <summary>
    /// Greater than or equal operation
    /// </summary>
    GreaterThanOrEqual,
    /// <summary>
    /// Less than operation
    /// </summary>
    LessThan,
    /// <summary>
    /// Less than or equal operation
    /// </summary>
    LessThanOrEqual,
    /// <summary>
    /// Is empty operation
    /// </summary>
    Empty,
    /// <summary>
    /// Is not empty operation
    /// </summary>
    NotEmpty,
    /// <summary>
    /// Contains operation
    /// </summary>
    Contains,
    /// <summary>
    /// Does not contain operation
    /// </summary>
    DoesNotContain,
    /// <summary>
    /// Contains Any operation
    /// </summary>
    ContainsAny,
    /// <summary>
    /// Contains All operation
    /// </summary>
    ContainsAll,
    /// <summary>
    /// Contains none operation
    /// </summary>
    ContainsNone,
    /// <summary>
    /// Refused operation
    /// </summary>
    Refused,
    /// <summary>
    /// Not Refused operation
    /// </summary>
    NotRefused,
    /// <summary>
    /// Dont Know operation
    /// </summary>
    DontKnow,
    /// <summary>
    /// Not Dont Know operation
    /// </summary>
    NotDontKnow
}
