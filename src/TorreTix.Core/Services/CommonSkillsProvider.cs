/*
 * Sorts skill terms into one of ten fixed category labels by way of a single static lookup table
 * that ignores letter case. IsKnownSkill answers whether a term is listed, GetCategory returns its
 * label or null, and GetAll exposes the whole table; all three read the same dictionary, which is
 * filled once in its initializer and not changed by any method here. A term has to equal a key
 * exactly apart from case: spaces, punctuation and spelling are not normalized, so "problem
 * solving" and "problem-solving" each need their own entry.
 */
using System;
using System.Collections.Generic;

namespace TorreTix.Core.Services;

public static class CommonSkillsProvider
{
    /// <summary>
    /// These strings are the values callers receive from GetCategory and GetAll, so changing one
    /// changes what every caller sees, including the slash in "Data/ML" and the space in "Soft
    /// Skill".
    /// </summary>
    private const string Programming = "Programming";
    private const string Framework = "Framework";
    private const string Database = "Database";
    private const string Cloud = "Cloud";
    private const string DevOps = "DevOps";
    private const string Tool = "Tool";
    private const string DataMl = "Data/ML";
    private const string Methodology = "Methodology";
    private const string Security = "Security";
    private const string SoftSkill = "Soft Skill";

    /// <summary>
    /// Keys are written in lowercase but matched ignoring case. A term sits in exactly one
    /// category, so "devops" the practice is Methodology while tools such as "docker" are DevOps,
    /// and "sql" is Programming while "sql server" is Database. Multi-word names such as "spring
    /// boot" are separate keys from "spring", so a caller must pass the whole phrase to match it.
    /// The indexer form means a repeated key would keep its last value rather than throw.
    /// </summary>
    private static readonly Dictionary<string, string> SkillToCategory = new(StringComparer.OrdinalIgnoreCase)
    {
        // Programming
        ["python"] = Programming, ["java"] = Programming, ["c#"] = Programming, ["javascript"] = Programming,
        ["typescript"] = Programming, ["c++"] = Programming, ["go"] = Programming, ["rust"] = Programming,
        ["ruby"] = Programming, ["php"] = Programming, ["swift"] = Programming, ["kotlin"] = Programming,
        ["scala"] = Programming, ["r"] = Programming, ["matlab"] = Programming, ["perl"] = Programming,
        ["objective-c"] = Programming, ["dart"] = Programming, ["lua"] = Programming, ["haskell"] = Programming,
        ["elixir"] = Programming, ["clojure"] = Programming, ["f#"] = Programming, ["groovy"] = Programming,
        ["sql"] = Programming, ["bash"] = Programming, ["powershell"] = Programming, ["shell"] = Programming,
        ["vb.net"] = Programming,

        // Framework
        ["react"] = Framework, ["angular"] = Framework, ["vue"] = Framework, ["svelte"] = Framework,
        ["next.js"] = Framework, ["nuxt"] = Framework, ["gatsby"] = Framework, ["ember"] = Framework,
        ["backbone"] = Framework, ["jquery"] = Framework, ["bootstrap"] = Framework, ["tailwind"] = Framework,
        ["material ui"] = Framework, ["blazor"] = Framework,
        [".net"] = Framework, ["asp.net"] = Framework, ["spring"] = Framework, ["spring boot"] = Framework,
        ["django"] = Framework, ["flask"] = Framework, ["fastapi"] = Framework, ["express"] = Framework,
        ["node.js"] = Framework, ["rails"] = Framework, ["laravel"] = Framework, ["symfony"] = Framework,
        ["gin"] = Framework, ["fiber"] = Framework, ["actix"] = Framework, ["wpf"] = Framework,
        ["winforms"] = Framework, ["maui"] = Framework,

        // Database
        ["mysql"] = Database, ["postgresql"] = Database, ["mongodb"] = Database, ["redis"] = Database,
        ["elasticsearch"] = Database, ["cassandra"] = Database, ["dynamodb"] = Database, ["sqlite"] = Database,
        ["oracle"] = Database, ["sql server"] = Database, ["cosmos db"] = Database, ["firebase"] = Database,
        ["neo4j"] = Database, ["couchdb"] = Database, ["mariadb"] = Database, ["memcached"] = Database,
        ["snowflake"] = Database,

        // Cloud
        ["aws"] = Cloud, ["azure"] = Cloud, ["gcp"] = Cloud, ["google cloud"] = Cloud,
        ["heroku"] = Cloud, ["digitalocean"] = Cloud,

        // DevOps
        ["docker"] = DevOps, ["kubernetes"] = DevOps, ["terraform"] = DevOps, ["ansible"] = DevOps,
        ["jenkins"] = DevOps, ["github actions"] = DevOps, ["gitlab ci"] = DevOps, ["circleci"] = DevOps,
        ["travis ci"] = DevOps, ["helm"] = DevOps, ["prometheus"] = DevOps, ["grafana"] = DevOps,
        ["datadog"] = DevOps, ["splunk"] = DevOps, ["nagios"] = DevOps, ["nginx"] = DevOps,
        ["apache"] = DevOps, ["cloudformation"] = DevOps, ["pulumi"] = DevOps, ["vagrant"] = DevOps,

        // Tool
        ["git"] = Tool, ["jira"] = Tool, ["confluence"] = Tool, ["slack"] = Tool,
        ["figma"] = Tool, ["sketch"] = Tool, ["postman"] = Tool, ["swagger"] = Tool,
        ["webpack"] = Tool, ["vite"] = Tool, ["gradle"] = Tool, ["maven"] = Tool,
        ["npm"] = Tool, ["yarn"] = Tool, ["pip"] = Tool, ["nuget"] = Tool,
        ["visual studio"] = Tool, ["vs code"] = Tool, ["intellij"] = Tool, ["xcode"] = Tool,
        ["android studio"] = Tool,

        // Data/ML
        ["tensorflow"] = DataMl, ["pytorch"] = DataMl, ["scikit-learn"] = DataMl,
        ["pandas"] = DataMl, ["numpy"] = DataMl, ["spark"] = DataMl, ["hadoop"] = DataMl,
        ["kafka"] = DataMl, ["airflow"] = DataMl, ["tableau"] = DataMl, ["power bi"] = DataMl,
        ["looker"] = DataMl, ["dbt"] = DataMl, ["mlflow"] = DataMl, ["hugging face"] = DataMl,
        ["opencv"] = DataMl, ["nlp"] = DataMl, ["computer vision"] = DataMl,
        ["deep learning"] = DataMl, ["machine learning"] = DataMl, ["artificial intelligence"] = DataMl,
        ["data science"] = DataMl, ["data engineering"] = DataMl, ["etl"] = DataMl,

        // Methodology
        ["agile"] = Methodology, ["scrum"] = Methodology, ["kanban"] = Methodology,
        ["devops"] = Methodology, ["ci/cd"] = Methodology, ["tdd"] = Methodology, ["bdd"] = Methodology,
        ["pair programming"] = Methodology, ["code review"] = Methodology, ["microservices"] = Methodology,
        ["rest"] = Methodology, ["graphql"] = Methodology, ["grpc"] = Methodology, ["soap"] = Methodology,
        ["oauth"] = Methodology, ["jwt"] = Methodology, ["saml"] = Methodology, ["sso"] = Methodology,
        ["design patterns"] = Methodology, ["solid"] = Methodology, ["clean architecture"] = Methodology,
        ["domain driven design"] = Methodology, ["event driven"] = Methodology, ["serverless"] = Methodology,
        ["api design"] = Methodology, ["system design"] = Methodology,

        // Security
        ["cybersecurity"] = Security, ["penetration testing"] = Security, ["encryption"] = Security,
        ["ssl"] = Security, ["tls"] = Security, ["owasp"] = Security,
        ["soc2"] = Security, ["gdpr"] = Security, ["hipaa"] = Security, ["pci"] = Security,

        // Soft Skill
        ["leadership"] = SoftSkill, ["communication"] = SoftSkill, ["teamwork"] = SoftSkill,
        ["problem solving"] = SoftSkill, ["problem-solving"] = SoftSkill, ["analytical"] = SoftSkill,
        ["collaboration"] = SoftSkill, ["mentoring"] = SoftSkill, ["project management"] = SoftSkill,
        ["time management"] = SoftSkill, ["critical thinking"] = SoftSkill, ["presentation"] = SoftSkill,
        ["stakeholder management"] = SoftSkill, ["cross-functional"] = SoftSkill,
        ["self-motivated"] = SoftSkill, ["detail-oriented"] = SoftSkill,
        ["adaptability"] = SoftSkill, ["creativity"] = SoftSkill
    };

    /// <summary>
    /// Exact key lookup ignoring case: "Python" and "C#" are known, " python" with a leading space
    /// is not; a null term makes the dictionary throw ArgumentNullException.
    /// </summary>
    public static bool IsKnownSkill(string term)
    {
        return SkillToCategory.ContainsKey(term);
    }

    /// <summary>
    /// For example "DEVOPS" gives "Methodology" and "Kubernetes" gives "DevOps"; an unlisted term
    /// gives null instead of throwing, so callers must handle the null.
    /// </summary>
    public static string? GetCategory(string term)
    {
        return SkillToCategory.TryGetValue(term, out var cat) ? cat : null;
    }

    /// <summary>
    /// Returns the table itself rather than a copy, so lookups through the result still ignore case
    /// and enumeration yields the keys in their lowercase spelling.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetAll()
    {
        return SkillToCategory;
    }
}
