/*
 * Stand-in for ImExGED.dll, the maker's native GEDCOM import/export library, which cannot be had. It holds the entry
 * points that ImExGEDOld.GedCom declares (and the three kernel32 calls GedCom makes, which ftm.exe.config maps here):
 * - the import reads a GEDCOM text file and calls back through the IImportGedComInterOp it is given with the
 *   persona, relationship and data records (repositories, sources, then people, then relationships) in the
 *   vocabulary XMLWrapper reads: people with their names, sex, events with dates and places, citations, notes and
 *   media; couples and children with their pedigree; sources with their repositories;
 * - the export gives back an IExportGedComInterOp that gathers the records it is fed and, on completion, writes them as
 *   GEDCOM through the IOutputStreamInterOp it was given.
 * The interfaces are COM ones (IUnknown first); the library is built as libImExGED.so.
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

enum { Success = 0, Fatal = 1, Failure = 2, Cancel = 3 };

/* ---- growing text and lists ---- */

typedef struct { char *s; size_t n, cap; } Buf;

static void put(Buf *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->n, s, n);
    b->n += n;
    b->s[b->n] = 0;
}

static void puts_(Buf *b, const char *s) { put(b, s, strlen(s)); }

static void printf_(Buf *b, const char *format, ...)
{
    char text[64];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    puts_(b, text);
}

/* text as XML content or attribute value */
static void escaped(Buf *b, const char *s, int attribute)
{
    for (; *s; s++) {
        switch (*s) {
        case '&': puts_(b, "&amp;"); break;
        case '<': puts_(b, "&lt;"); break;
        case '>': puts_(b, "&gt;"); break;
        case '"': puts_(b, attribute ? "&quot;" : "\""); break;
        default: put(b, s, 1);
        }
    }
}

static void element(Buf *b, const char *name, const char *text)
{
    printf_(b, "<%s>", name);
    escaped(b, text, 0);
    printf_(b, "</%s>", name);
}

static char *copy(const char *s, size_t n)
{
    char *c = malloc(n + 1);
    memcpy(c, s, n);
    c[n] = 0;
    return c;
}

/* ---- GEDCOM lines ---- */

typedef struct Line Line;
struct Line { char *xref, *tag, *value; Line **children; int count; int id; };

static void add(Line *parent, Line *child)
{
    parent->children = realloc(parent->children, (parent->count + 1) * sizeof(Line *));
    parent->children[parent->count++] = child;
}

static Line *child(Line *line, const char *tag)
{
    for (int i = 0; line && i < line->count; i++)
        if (!strcmp(line->children[i]->tag, tag))
            return line->children[i];
    return NULL;
}

static const char *child_value(Line *line, const char *tag)
{
    Line *c = child(line, tag);
    return c ? c->value : NULL;
}

/* the file's level-0 records under one root; NULL for a file that is not GEDCOM */
static Line *read_gedcom(char *text)
{
    Line *root = calloc(1, sizeof(Line)), *open[100];
    int depth = 0;
    for (char *next, *s = text; s && *s; s = next) {
        next = strchr(s, '\n');
        if (next)
            *next++ = 0;
        size_t n = strlen(s);
        if (n && s[n - 1] == '\r')
            s[--n] = 0;
        while (*s == ' ' || !strncmp(s, "\xEF\xBB\xBF", 3))
            s += *s == ' ' ? 1 : 3;
        if (!*s)
            continue;
        char *end, *rest = strchr(s, ' ');
        long level = strtol(s, &end, 10);
        if (end == s || end != rest || level < 0 || level > depth || level >= 100)
            return NULL;
        Line *line = calloc(1, sizeof(Line));
        rest++;
        if (*rest == '@') {
            char *space = strchr(rest, ' ');
            line->xref = copy(rest, space ? (size_t)(space - rest) : strlen(rest));
            rest = space ? space + 1 : rest + strlen(rest);
        }
        char *space = strchr(rest, ' ');
        line->tag = copy(rest, space ? (size_t)(space - rest) : strlen(rest));
        line->value = copy(space ? space + 1 : "", space ? strlen(space + 1) : 0);
        depth = (int)level;
        add(depth == 0 ? root : open[depth - 1], line);
        open[depth++] = line;
    }
    return root->count && !strcmp(root->children[0]->tag, "HEAD") ? root : NULL;
}

/* ---- the import ---- */

typedef struct Sink Sink;
typedef struct {
    long (*QueryInterface)(Sink *, const void *, void **);
    unsigned (*AddRef)(Sink *);
    unsigned (*Release)(Sink *);
    int (*OnPersona)(Sink *, int id, const char *gedId, int flags, const char *data, int bytes);
    int (*OnRelationship)(Sink *, int id, const char *type, int role, int attributes, const char *data, int bytes, const char *gedId);
    int (*OnData)(Sink *, int id, const char *gedId, const char *type, int flags, const char *data, int bytes);
} SinkVtbl;
struct Sink { const SinkVtbl *vtbl; };

/* the record words of the fact types by GEDCOM tag; other tags are their own word in lower case */
static const char *Words[][2] = {
    {"ADOP", "adoption"}, {"CHRA", "adultChristening"}, {"_AKA", "Alias"}, {"BAPM", "baptism"}, {"BAPL", "baptismLDS"},
    {"BARM", "barMitzvah"}, {"BASM", "batMitzvah"}, {"BIRT", "birth"}, {"BLES", "blessing"}, {"BURI", "burial"},
    {"CAST", "caste"}, {"CENS", "census"}, {"CHR", "christening"}, {"CONF", "confirmation"}, {"CONL", "confirmationLDS"},
    {"CREM", "cremation"}, {"DEAT", "death"}, {"_DEG", "degree"}, {"DSCR", "description"}, {"EDUC", "education"},
    {"EMIG", "emigration"}, {"ENDL", "endowmentLDS"}, {"_EXCM", "excommunication"}, {"FCOM", "firstCommunion"},
    {"GRAD", "graduation"}, {"IMMI", "immigration"}, {"_HEIG", "height"}, {"_MDCL", "medical"}, {"_MILI", "military"},
    {"_MILT", "military"}, {"_MISN", "mission"}, {"NATI", "nationality"}, {"NATU", "Naturalization"}, {"OCCU", "occupation"},
    {"ORDN", "ordination"}, {"PROB", "probate"}, {"PROP", "property"}, {"REFN", "RIN"}, {"RELI", "religion"},
    {"RESI", "residence"}, {"RETI", "retirement"}, {"SLGC", "sealChildLDS"}, {"TITL", "title"}, {"_WEIG", "weight"},
    {"WILL", "will"}, {"_ARVL", "arrival"}, {"_DPRT", "departure"}, {"ANUL", "annulment"}, {"DIV", "divorce"},
    {"DIVF", "divorceFiled"}, {"ENGA", "engagement"}, {"MARR", "marriage"}, {"MARB", "marriageBann"},
    {"MARC", "marriageContract"}, {"MARL", "marriageLicense"}, {"MARS", "marriageSettlement"}, {"_SEPR", "separation"},
    {"SLGS", "sealSpouseLDS"}, {NULL, NULL}};

static const char *word(const char *tag)
{
    for (int i = 0; Words[i][0]; i++)
        if (!strcmp(Words[i][0], tag))
            return Words[i][1];
    return NULL;
}

static int among(const char *tag, const char *const *tags)
{
    for (; *tags; tags++)
        if (!strcmp(*tags, tag))
            return 1;
    return 0;
}

static const char *const CoupleTags[] = {"ANUL", "DIV", "DIVF", "ENGA", "MARR", "MARB", "MARC", "MARL", "MARS", "_SEPR", "SLGS", "EVEN", NULL};
static const char *const NotFacts[] = {"NAME", "SEX", "NOTE", "OBJE", "SOUR", "FAMS", "FAMC", "CHAN", "RIN", NULL};

/* the child relationship flags of the GEDCOM pedigree words */
static int flag(const char *pedigree)
{
    static const struct { const char *word; int flag; } flags[] = {
        {"birth", 0x00080000}, {"natural", 0x00080000}, {"adopted", 0x00100000}, {"foster", 0x00200000}, {"step", 1}, {"guardian", 0x40000000}};
    for (size_t i = 0; pedigree && i < sizeof flags / sizeof *flags; i++)
        if (!strcasecmp(flags[i].word, pedigree))
            return flags[i].flag;
    return 0;
}

static Line *file;  /* the records of the file being imported */

static Line *record(const char *xref)
{
    for (int i = 0; xref && i < file->count; i++)
        if (file->children[i]->xref && !strcmp(file->children[i]->xref, xref))
            return file->children[i];
    return NULL;
}

/* the number import gave the person, source or repository (of several with the xref, the last numbered) */
static int id(const char *xref)
{
    int found = 0;
    for (int i = 0; xref && i < file->count; i++)
        if (file->children[i]->id > found && file->children[i]->xref && !strcmp(file->children[i]->xref, xref))
            found = file->children[i]->id;
    return found;
}

/* a value with its CONC and CONT lines, each CONT a new <line> */
static void text_lines(Buf *b, Line *line)
{
    puts_(b, "<line>");
    escaped(b, line->value, 0);
    for (int i = 0; i < line->count; i++) {
        if (!strcmp(line->children[i]->tag, "CONT"))
            puts_(b, "</line><line>");
        if (!strcmp(line->children[i]->tag, "CONT") || !strcmp(line->children[i]->tag, "CONC"))
            escaped(b, line->children[i]->value, 0);
    }
    puts_(b, "</line>");
}

static void notes(Buf *b, Line *line)
{
    for (int i = 0; i < line->count; i++) {
        Line *note = line->children[i];
        if (strcmp(note->tag, "NOTE"))
            continue;
        Line *shared = note->value[0] == '@' ? record(note->value) : NULL;
        puts_(b, "<note>");
        text_lines(b, shared ? shared : note);
        puts_(b, "</note>");
    }
}

static void citations(Buf *b, Line *line)
{
    for (int i = 0; i < line->count; i++) {
        Line *c = line->children[i];
        if (strcmp(c->tag, "SOUR") || !id(c->value))
            continue;
        printf_(b, "<citation><source>%d</source>", id(c->value));
        element(b, "page", child_value(c, "PAGE") ? child_value(c, "PAGE") : "");
        Line *text = child(child(c, "DATA"), "TEXT");
        if (text) {
            puts_(b, "<text><line>");
            escaped(b, text->value, 0);
            for (int j = 0; j < text->count; j++)
                if (!strcmp(text->children[j]->tag, "CONT") || !strcmp(text->children[j]->tag, "CONC")) {
                    puts_(b, !strcmp(text->children[j]->tag, "CONT") ? " " : "");
                    escaped(b, text->children[j]->value, 0);
                }
            puts_(b, "</line></text>");
        }
        notes(b, c);
        puts_(b, "</citation>");
    }
}

static void objects(Buf *b, Line *line)
{
    for (int i = 0; i < line->count; i++) {
        Line *o = line->children[i];
        if (strcmp(o->tag, "OBJE"))
            continue;
        if (o->value[0] == '@' && record(o->value))
            o = record(o->value);
        if (!child_value(o, "FILE"))
            continue;
        const char *title = child_value(o, "TITL") ? child_value(o, "TITL") : child_value(child(o, "FILE"), "TITL");
        puts_(b, "<object>");
        element(b, "file", child_value(o, "FILE"));
        element(b, "name", title ? title : "");
        puts_(b, "</object>");
    }
}

/* an event or attribute: its value, date, place, citations, notes and media */
static void fact(Buf *b, Line *f, const char *name, int rid)
{
    const char *type = child_value(f, "TYPE");
    puts_(b, "<fact a=\"");
    escaped(b, type && (!strcmp(f->tag, "EVEN") || !strcmp(f->tag, "FACT")) ? "event" : name, 1);
    puts_(b, "\"");
    if (rid > 0)
        printf_(b, " rid=\"%d\"", rid);
    if (type) {
        puts_(b, " type=\"");
        escaped(b, type, 1);
        puts_(b, "\"");
    }
    size_t start = b->n;
    puts_(b, ">");
    if (f->value[0])
        element(b, "av", f->value);
    if (child_value(f, "DATE"))
        element(b, "dd", child_value(f, "DATE"));
    if (child_value(f, "PLAC"))
        element(b, "wp", child_value(f, "PLAC"));
    citations(b, f);
    notes(b, f);
    objects(b, f);
    if (b->n == start + 1) {
        b->n = start;
        puts_(b, " />");
    } else
        puts_(b, "</fact>");
}

static void person(Buf *b, Line *p)
{
    for (int i = 0; i < p->count; i++) {
        Line *line = p->children[i];
        if (!strcmp(line->tag, "NAME")) {
            const char *type = child_value(line, "TYPE");
            puts_(b, type && !strcasecmp(type, "aka") ? "<fact a=\"name\" type=\"AKA\">" : "<fact a=\"name\">");
            element(b, "av", line->value);
            citations(b, line);
            puts_(b, "</fact>");
        } else if (!strcmp(line->tag, "SEX")) {
            puts_(b, "<fact a=\"gender\">");
            element(b, "av", line->value);
            puts_(b, "</fact>");
        } else if (!strcmp(line->tag, "NOTE")) {
            Line one = {0};
            one.children = &line;
            one.count = 1;
            notes(b, &one);
        } else if (!among(line->tag, NotFacts)) {
            char lower[64];
            size_t n = strlen(line->tag) < sizeof lower - 1 ? strlen(line->tag) : sizeof lower - 1;
            for (size_t c = 0; c < n; c++)
                lower[c] = (char)tolower((unsigned char)line->tag[c]);
            lower[n] = 0;
            fact(b, line, word(line->tag) ? word(line->tag) : lower, 0);
        }
    }
    objects(b, p);
    /* a couple's events go with the husband's record, naming the wife as the other person */
    for (int i = 0; i < file->count; i++) {
        Line *family = file->children[i];
        const char *husband = child_value(family, "HUSB");
        if (strcmp(family->tag, "FAM") || !husband || !p->xref || strcmp(husband, p->xref) || !id(child_value(family, "WIFE")))
            continue;
        for (int j = 0; j < family->count; j++)
            if (among(family->children[j]->tag, CoupleTags))
                fact(b, family->children[j], word(family->children[j]->tag) ? word(family->children[j]->tag) : "event", id(child_value(family, "WIFE")));
    }
}

static void source(Buf *b, Line *s)
{
    static const char *const fields[][2] = {{"TITL", "title"}, {"AUTH", "author"}, {"PUBL", "publisher"}};
    for (int i = 0; i < 3; i++)
        if (child_value(s, fields[i][0]))
            element(b, fields[i][1], child_value(s, fields[i][0]));
    Line *repository = child(s, "REPO");
    if (repository && id(repository->value))
        printf_(b, "<repository>%d</repository>", id(repository->value));
    if (child_value(repository, "CALN"))
        element(b, "callnumber", child_value(repository, "CALN"));
    notes(b, s);
    objects(b, s);
}

static void repository(Buf *b, Line *r)
{
    element(b, "name", child_value(r, "NAME") ? child_value(r, "NAME") : "");
    if (child(r, "ADDR")) {
        puts_(b, "<address>");
        text_lines(b, child(r, "ADDR"));
        puts_(b, "</address>");
    }
    notes(b, r);
}

static int import(char *text, Sink *sink)
{
    file = read_gedcom(text);
    if (!file)
        return Fatal;
    /* people, then sources, then repositories are numbered from 1 in the order of the file */
    static const char *const kinds[] = {"INDI", "SOUR", "REPO"};
    int count = 0;
    for (int k = 0; k < 3; k++)
        for (int i = 0; i < file->count; i++)
            if (!strcmp(file->children[i]->tag, kinds[k]))
                file->children[i]->id = ++count;
    Buf b = {0};
    int status = Success;
    const char *const data[] = {"REPO", "SOUR"};
    for (int k = 0; k < 2; k++)
        for (int i = 0; status == Success && i < file->count; i++) {
            Line *r = file->children[i];
            if (strcmp(r->tag, data[k]))
                continue;
            b.n = 0;
            puts_(&b, "");
            (k ? source : repository)(&b, r);
            status = sink->vtbl->OnData(sink, id(r->xref), "", k ? "source" : "repository", 0, b.s, (int)b.n);
        }
    for (int i = 0; status == Success && i < file->count; i++) {
        if (strcmp(file->children[i]->tag, "INDI"))
            continue;
        b.n = 0;
        puts_(&b, "");
        person(&b, file->children[i]);
        status = sink->vtbl->OnPersona(sink, id(file->children[i]->xref), "", 0, b.s, (int)b.n);
    }
    for (int i = 0; status == Success && i < file->count; i++) {
        Line *family = file->children[i];
        if (strcmp(family->tag, "FAM"))
            continue;
        int husband = id(child_value(family, "HUSB")), wife = id(child_value(family, "WIFE"));
        if (husband > 0 && wife > 0)
            status = sink->vtbl->OnRelationship(sink, husband, "husband", wife, 0, "", 0, "");
        for (int j = 0; status == Success && j < family->count; j++) {
            Line *c = family->children[j];
            if (strcmp(c->tag, "CHIL") || !id(c->value))
                continue;
            const char *pedigree = child_value(c, "PEDI");
            if (husband > 0)
                status = sink->vtbl->OnRelationship(sink, id(c->value), "father", husband,
                    flag(child_value(c, "_FREL") ? child_value(c, "_FREL") : pedigree), "", 0, "");
            if (status == Success && wife > 0)
                status = sink->vtbl->OnRelationship(sink, id(c->value), "mother", wife,
                    flag(child_value(c, "_MREL") ? child_value(c, "_MREL") : pedigree), "", 0, "");
        }
    }
    free(b.s);
    return status;
}

/* ---- the export ---- */

/* an element of the records' XML */
typedef struct Node Node;
struct Node { char *name, *text, *a, *rid, *type; Node **children; int count; };

static char *unescaped(const char *s, size_t n)
{
    static const char *const entities[][2] = {{"&amp;", "&"}, {"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}};
    Buf b = {0};
    puts_(&b, "");
    for (size_t i = 0; i < n; i++) {
        size_t e = 0;
        while (e < 5 && strncmp(s + i, entities[e][0], strlen(entities[e][0])))
            e++;
        if (s[i] == '&' && e < 5) {
            puts_(&b, entities[e][1]);
            i += strlen(entities[e][0]) - 1;
        } else
            put(&b, s + i, 1);
    }
    return b.s;
}

static char *attribute(const char *tag, const char *name)
{
    char key[16];
    snprintf(key, sizeof key, " %s=\"", name);
    const char *at = strstr(tag, key);
    if (!at)
        return NULL;
    at += strlen(key);
    return unescaped(at, strcspn(at, "\""));
}

/* the elements from *s on, up to the end of the element that holds them */
static void parse(const char **s, Node *parent)
{
    while (**s) {
        if (**s != '<') {
            const char *end = strchr(*s, '<');
            size_t n = end ? (size_t)(end - *s) : strlen(*s);
            parent->text = unescaped(*s, n);
            *s += n;
            continue;
        }
        if ((*s)[1] == '/') {
            *s = strchr(*s, '>') + 1;
            return;
        }
        const char *close = strchr(*s, '>');
        char *tag = copy(*s, close - *s);
        Node *node = calloc(1, sizeof(Node));
        node->name = copy(*s + 1, strcspn(*s + 1, " />"));
        node->a = attribute(tag, "a");
        node->rid = attribute(tag, "rid");
        node->type = attribute(tag, "type");
        parent->children = realloc(parent->children, (parent->count + 1) * sizeof(Node *));
        parent->children[parent->count++] = node;
        *s = close + 1;
        if (close[-1] != '/')
            parse(s, node);
        free(tag);
    }
}

static Node *tree(const char *data, int bytes)
{
    Node *root = calloc(1, sizeof(Node));
    char *text = copy(data ? data : "", data ? (size_t)bytes : 0);
    const char *s = text;
    parse(&s, root);
    free(text);
    return root;
}

static const char *text_of(Node *node, const char *name)
{
    for (int i = 0; node && i < node->count; i++)
        if (!strcmp(node->children[i]->name, name))
            return node->children[i]->text ? node->children[i]->text : "";
    return NULL;
}

typedef struct Output Output;
typedef struct {
    long (*QueryInterface)(Output *, const void *, void **);
    unsigned (*AddRef)(Output *);
    unsigned (*Release)(Output *);
    int (*WriteBytes)(Output *, const char *data, int bytes);
} OutputVtbl;
struct Output { const OutputVtbl *vtbl; };

typedef struct { int id; Node *xml; } Persona;
typedef struct { int id, role, attributes; char type[16]; } Link;
typedef struct { int id; char type[16]; Node *xml; } Data;

typedef struct Export Export;
struct Export {
    const void *vtbl;
    int references;
    Output *output;
    Persona *people; int people_count;
    Link *links; int link_count;
    Data *data; int data_count;
};

static long export_query(Export *e, const void *iid, void **out) { (void)iid; *out = e; e->references++; return 0; }
static unsigned export_add(Export *e) { return ++e->references; }

static unsigned export_release(Export *e)
{
    if (--e->references > 0)
        return e->references;
    if (e->output)
        e->output->vtbl->Release(e->output);
    free(e);
    return 0;
}

static int export_persona(Export *e, int id, const char *gedId, int flags, const char *data, int bytes)
{
    (void)gedId, (void)flags;
    e->people = realloc(e->people, (e->people_count + 1) * sizeof(Persona));
    e->people[e->people_count++] = (Persona){id, tree(data, bytes)};
    return Success;
}

static int export_relationship(Export *e, int id, const char *type, int role, int attributes, const char *data, int bytes, const char *gedId)
{
    (void)data, (void)bytes, (void)gedId;
    e->links = realloc(e->links, (e->link_count + 1) * sizeof(Link));
    Link *link = &e->links[e->link_count++];
    *link = (Link){id, role, attributes, ""};
    snprintf(link->type, sizeof link->type, "%s", type ? type : "");
    return Success;
}

static int export_data(Export *e, int id, const char *gedId, const char *type, int flags, const char *data, int bytes)
{
    (void)gedId, (void)flags;
    e->data = realloc(e->data, (e->data_count + 1) * sizeof(Data));
    Data *d = &e->data[e->data_count++];
    d->id = id;
    snprintf(d->type, sizeof d->type, "%s", type ? type : "");
    d->xml = tree(data, bytes);
    return Success;
}

static int export_object(Export *e, const char *guid, const char *name, const char *data, int bytes, const char *type, const char *subType, const char *meta)
{
    (void)e, (void)guid, (void)name, (void)data, (void)bytes, (void)type, (void)subType, (void)meta;
    return Success;
}

static int export_object_reference(Export *e, const char *guid, int id) { (void)e, (void)guid, (void)id; return Success; }

/* a GEDCOM line; a value over several <line>s goes on with CONT lines */
static void ged(Buf *b, int level, const char *tag, const char *value)
{
    printf_(b, "%d %s", level, tag);
    if (value && *value)
        printf_(b, " "), puts_(b, value);
    puts_(b, "\n");
}

static void ged_lines(Buf *b, int level, const char *tag, Node *lines)
{
    for (int i = 0; i < lines->count; i++)
        ged(b, i ? level + 1 : level, i ? "CONT" : tag, lines->children[i]->text ? lines->children[i]->text : "");
}

static const char *tag_of(const char *name)
{
    for (int i = 0; Words[i][0]; i++)
        if (!strcmp(Words[i][1], name))
            return Words[i][0];
    return NULL;
}

static void ged_details(Buf *b, int level, Node *node)
{
    for (int i = 0; i < node->count; i++) {
        Node *c = node->children[i];
        if (!strcmp(c->name, "note"))
            ged_lines(b, level, "NOTE", c);
        else if (!strcmp(c->name, "object")) {
            ged(b, level, "OBJE", NULL);
            ged(b, level + 1, "FILE", text_of(c, "file"));
            ged(b, level + 1, "TITL", text_of(c, "name"));
        } else if (!strcmp(c->name, "citation")) {
            char source[24];
            snprintf(source, sizeof source, "@S%s@", text_of(c, "source"));
            ged(b, level, "SOUR", source);
            ged(b, level + 1, "PAGE", text_of(c, "page"));
            ged_details(b, level + 1, c);
        }
    }
}

static void ged_fact(Buf *b, Node *f)
{
    const char *tag = !strcmp(f->a, "event") ? "EVEN" : tag_of(f->a);
    char upper[64];
    if (!tag) {
        size_t n = strlen(f->a) < sizeof upper - 1 ? strlen(f->a) : sizeof upper - 1;
        for (size_t c = 0; c < n; c++)
            upper[c] = (char)toupper((unsigned char)f->a[c]);
        upper[n] = 0;
        tag = upper;
    }
    ged(b, 1, tag, text_of(f, "av"));
    if (f->type)
        ged(b, 2, "TYPE", f->type);
    if (text_of(f, "dd"))
        ged(b, 2, "DATE", text_of(f, "dd"));
    if (text_of(f, "wp"))
        ged(b, 2, "PLAC", text_of(f, "wp"));
    ged_details(b, 2, f);
}

/* a family: a couple (either may be 0) and its children */
typedef struct { int husband, wife; } Couple;

static int family_of(Couple **families, int *count, int husband, int wife)
{
    for (int i = 0; i < *count; i++)
        if ((*families)[i].husband == husband && (*families)[i].wife == wife)
            return i + 1;
    *families = realloc(*families, (*count + 1) * sizeof(Couple));
    (*families)[(*count)++] = (Couple){husband, wife};
    return *count;
}

static int parent(Export *e, int child, const char *role)
{
    for (int i = 0; i < e->link_count; i++)
        if (e->links[i].id == child && !strcmp(e->links[i].type, role))
            return e->links[i].role;
    return 0;
}

static const char *pedigree(int attributes)
{
    return attributes == 0x00100000 ? "adopted" : attributes == 0x00200000 ? "foster" : attributes == 1 ? "step" : attributes == 0x40000000 ? "guardian" : NULL;
}

static int export_completion(Export *e)
{
    Buf b = {0};
    Couple *families = NULL;
    int family_count = 0;
    ged(&b, 0, "HEAD", NULL);
    ged(&b, 1, "SOUR", "ImExGED");
    ged(&b, 1, "GEDC", NULL);
    ged(&b, 2, "VERS", "5.5.1");
    ged(&b, 2, "FORM", "LINEAGE-LINKED");
    ged(&b, 1, "CHAR", "UTF-8");
    for (int i = 0; i < e->link_count; i++)
        if (!strcmp(e->links[i].type, "husband"))
            family_of(&families, &family_count, e->links[i].id, e->links[i].role);
    for (int i = 0; i < e->link_count; i++)
        if (!strcmp(e->links[i].type, "father") || !strcmp(e->links[i].type, "mother"))
            family_of(&families, &family_count, parent(e, e->links[i].id, "father"), parent(e, e->links[i].id, "mother"));
    for (int i = 0; i < e->people_count; i++) {
        Node *xml = e->people[i].xml;
        char xref[24];
        snprintf(xref, sizeof xref, "@I%d@", e->people[i].id);
        ged(&b, 0, xref, "INDI");
        for (int j = 0; j < xml->count; j++) {
            Node *f = xml->children[j];
            if (!strcmp(f->name, "fact") && f->a && !strcmp(f->a, "name")) {
                ged(&b, 1, "NAME", text_of(f, "av"));
                if (f->type)
                    ged(&b, 2, "TYPE", "aka");
                ged_details(&b, 2, f);
            } else if (!strcmp(f->name, "fact") && f->a && !strcmp(f->a, "gender"))
                ged(&b, 1, "SEX", text_of(f, "av"));
            else if (!strcmp(f->name, "fact") && f->a && !f->rid)
                ged_fact(&b, f);
        }
        Node rest = *xml;
        rest.children = NULL, rest.count = 0;
        for (int j = 0; j < xml->count; j++)
            if (strcmp(xml->children[j]->name, "fact")) {
                rest.children = realloc(rest.children, (rest.count + 1) * sizeof(Node *));
                rest.children[rest.count++] = xml->children[j];
            }
        ged_details(&b, 1, &rest);
        free(rest.children);
    }
    for (int f = 0; f < family_count; f++) {
        char xref[24];
        snprintf(xref, sizeof xref, "@F%d@", f + 1);
        ged(&b, 0, xref, "FAM");
        if (families[f].husband)
            printf_(&b, "1 HUSB @I%d@\n", families[f].husband);
        if (families[f].wife)
            printf_(&b, "1 WIFE @I%d@\n", families[f].wife);
        for (int i = 0; i < e->link_count; i++) {
            Link *l = &e->links[i];
            int first = 1;
            for (int j = 0; j < i; j++)
                first &= e->links[j].id != l->id || !strcmp(e->links[j].type, "husband");
            if (!strcmp(l->type, "husband") || !first || parent(e, l->id, "father") != families[f].husband || parent(e, l->id, "mother") != families[f].wife)
                continue;
            printf_(&b, "1 CHIL @I%d@\n", l->id);
            for (int j = 0; j < e->link_count; j++)
                if (e->links[j].id == l->id && pedigree(e->links[j].attributes))
                    ged(&b, 2, !strcmp(e->links[j].type, "father") ? "_FREL" : "_MREL", pedigree(e->links[j].attributes));
        }
        /* the couple's events stand in the husband's record, naming the wife */
        for (int i = 0; families[f].husband && families[f].wife && i < e->people_count; i++) {
            Node *xml = e->people[i].xml;
            for (int j = 0; e->people[i].id == families[f].husband && j < xml->count; j++)
                if (xml->children[j]->rid && atoi(xml->children[j]->rid) == families[f].wife)
                    ged_fact(&b, xml->children[j]);
        }
    }
    for (int i = 0; i < e->data_count; i++) {
        Node *xml = e->data[i].xml;
        char xref[24];
        int isSource = !strcmp(e->data[i].type, "source");
        snprintf(xref, sizeof xref, isSource ? "@S%d@" : "@R%d@", e->data[i].id);
        ged(&b, 0, xref, isSource ? "SOUR" : "REPO");
        if (isSource) {
            ged(&b, 1, "TITL", text_of(xml, "title"));
            if (text_of(xml, "author"))
                ged(&b, 1, "AUTH", text_of(xml, "author"));
            if (text_of(xml, "publisher"))
                ged(&b, 1, "PUBL", text_of(xml, "publisher"));
            if (text_of(xml, "repository")) {
                char repository[24];
                snprintf(repository, sizeof repository, "@R%s@", text_of(xml, "repository"));
                ged(&b, 1, "REPO", repository);
                if (text_of(xml, "callnumber"))
                    ged(&b, 2, "CALN", text_of(xml, "callnumber"));
            }
        } else {
            ged(&b, 1, "NAME", text_of(xml, "name"));
            for (int j = 0; j < xml->count; j++)
                if (!strcmp(xml->children[j]->name, "address"))
                    ged_lines(&b, 1, "ADDR", xml->children[j]);
        }
        ged_details(&b, 1, xml);
    }
    ged(&b, 0, "TRLR", NULL);
    int written = e->output->vtbl->WriteBytes(e->output, b.s, (int)b.n);
    free(b.s);
    free(families);
    return written == (int)b.n ? Success : Failure;
}

static int export_close(Export *e) { (void)e; return Success; }

static const struct {
    void *QueryInterface, *AddRef, *Release, *OnPersona, *OnRelationship, *OnData, *OnObject, *OnObjectReference, *OnCompletion, *Close;
} ExportVtbl = {(void *)export_query, (void *)export_add, (void *)export_release, (void *)export_persona, (void *)export_relationship,
                (void *)export_data, (void *)export_object, (void *)export_object_reference, (void *)export_completion, (void *)export_close};

/* ---- the entry points ---- */

int AA_GlobalInit(const char *path, int type, void *log, char *outputPath, int pathChars, char needCompare)
{
    (void)path, (void)type, (void)log, (void)needCompare;
    if (outputPath && pathChars > 0)
        outputPath[0] = 0;
    return Success;
}

int AA_GlobalInitOptStr(const char *path, int type, void *log, char *outputPath, int pathChars, char needCompare, const char *options)
{
    (void)options;
    return AA_GlobalInit(path, type, log, outputPath, pathChars, needCompare);
}

void AA_GlobalCleanup(void) {}

int AA_ImportGedCom(const char *data, int dataBytes, Sink *sink)
{
    char *text = copy(data, (size_t)dataBytes);
    int status = import(text, sink);
    free(text);
    return status;
}

int AA_Import(const char *format, const char *data, int dataBytes, const char *treeName, const char *gid, Sink *sink)
{
    (void)format, (void)treeName, (void)gid;
    return AA_ImportGedCom(data, dataBytes, sink);
}

int AA_ImportFile(const char *path, Sink *sink)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return Fatal;
    Buf b = {0};
    char chunk[65536];
    size_t n;
    puts_(&b, "");
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0)
        put(&b, chunk, n);
    fclose(f);
    int status = import(b.s, sink);
    free(b.s);
    return status;
}

int AA_ExportGedCom(Output *output, Export **export)
{
    Export *e = calloc(1, sizeof(Export));
    e->vtbl = &ExportVtbl;
    e->references = 1;
    e->output = output;
    output->vtbl->AddRef(output);
    *export = e;
    return Success;
}

/* kernel32: the library is never loaded twice here */
int GetModuleHandleEx(int flags, const void *name, void **module) { (void)flags, (void)name; *module = NULL; return 0; }
void *LoadLibrary(const char *name) { (void)name; return (void *)&ExportVtbl; }
int FreeLibrary(void *module) { (void)module; return 0; }
