/* Stand-in for the board's firmware half of GHI's RLP (GHIElectronics.NETMF.Native.RLP): a host
 * that embeds Mono, registers RLP's InternalCall methods and runs the .NET Framework program named
 * on its command line. The board loads ARM ELF images into its RLP region; this stand-in loads an
 * ELF shared object built for this machine (cc -shared -fPIC) with dlopen, so its procedures run.
 * Addresses are UInt32 offsets from the load base of the image loaded last, as on the board's
 * one region. Images may call RLP_PostEvent(data) to raise RLP.RLPEvent.
 * Build: cc -rdynamic -o rlphost rlphost.c $(pkg-config --cflags --libs mono-2) -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <elf.h>
#include <link.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/exception.h>
#include <mono/metadata/mono-config.h>

typedef int (*rlp_procedure)(void *generalArray, void **args, unsigned int argCount, unsigned int *argSize);

static int enabled;
static char *base;   /* load base of the image loaded last */

static void fail(const char *message) { mono_raise_exception(mono_get_exception_invalid_operation(message)); }

static void check_enabled(void) { if (!enabled) fail("RLP is not enabled"); }

static void rlp_enable(void) { enabled = 1; }

/* the licence check: this stand-in has no key and refuses every one */
static void rlp_unlock(MonoString *userID, MonoArray *key) { fail("RLP unlock refused"); }

static const Elf64_Ehdr *elf_header(MonoArray *elf)
{
    const Elf64_Ehdr *header = (const Elf64_Ehdr *)mono_array_addr(elf, char, 0);
    if (mono_array_length(elf) < sizeof(Elf64_Ehdr) || memcmp(header->e_ident, ELFMAG, SELFMAG) != 0
        || header->e_ident[EI_CLASS] != ELFCLASS64)
        fail("not an ELF image of this machine");
    return header;
}

static void rlp_loadelf(MonoArray *elf, uint32_t *address, uint32_t *size, uint32_t *regions)
{
    check_enabled();
    const Elf64_Ehdr *header = elf_header(elf);
    const Elf64_Phdr *segments = (const Elf64_Phdr *)((const char *)header + header->e_phoff);
    Elf64_Addr low = (Elf64_Addr)-1, high = 0;
    for (int i = 0; i < header->e_phnum; i++)
        if (segments[i].p_type == PT_LOAD)
        {
            if (segments[i].p_vaddr < low) low = segments[i].p_vaddr;
            if (segments[i].p_vaddr + segments[i].p_memsz > high) high = segments[i].p_vaddr + segments[i].p_memsz;
        }
    char path[] = "/tmp/rlp-image-XXXXXX";
    int file = mkstemp(path);
    if (file < 0 || write(file, header, mono_array_length(elf)) != (ssize_t)mono_array_length(elf))
        fail("cannot write the image");
    close(file);
    void *image = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    unlink(path);
    struct link_map *map;
    if (!image || dlinfo(image, RTLD_DI_LINKMAP, &map) != 0)
        fail(dlerror());
    base = (char *)map->l_addr;
    *address = (uint32_t)low;
    *size = (uint32_t)(high - low);
    *regions = 1;
}

/* the symbol's value in the image's own symbol table: its offset from the load base */
static uint32_t find_symbol(MonoArray *elf, MonoString *name, int type)
{
    check_enabled();
    const Elf64_Ehdr *header = elf_header(elf);
    const Elf64_Shdr *sections = (const Elf64_Shdr *)((const char *)header + header->e_shoff);
    char *wanted = mono_string_to_utf8(name);
    for (int i = 0; i < header->e_shnum; i++)
    {
        if (sections[i].sh_type != SHT_SYMTAB && sections[i].sh_type != SHT_DYNSYM)
            continue;
        const Elf64_Sym *symbols = (const Elf64_Sym *)((const char *)header + sections[i].sh_offset);
        const char *names = (const char *)header + sections[sections[i].sh_link].sh_offset;
        for (size_t j = 0; j < sections[i].sh_size / sizeof(Elf64_Sym); j++)
            if (symbols[j].st_shndx != SHN_UNDEF && ELF64_ST_TYPE(symbols[j].st_info) == type
                && strcmp(names + symbols[j].st_name, wanted) == 0)
            {
                mono_free(wanted);
                return (uint32_t)symbols[j].st_value;
            }
    }
    mono_free(wanted);
    fail("unknown symbol");
    return 0;
}

static uint32_t rlp_findsymbol(MonoArray *elf, MonoString *name, int32_t type) { return find_symbol(elf, name, type); }

static uint32_t rlp_procedure_address(MonoArray *elf, MonoString *name) { return find_symbol(elf, name, STT_FUNC); }

static char *loaded(void)
{
    check_enabled();
    if (!base) fail("no image is loaded");
    return base;
}

static void rlp_zero(uint32_t start, uint32_t size) { memset(loaded() + start, 0, size); }

static rlp_procedure procedure_at(uint32_t address) { return (rlp_procedure)(loaded() + address); }

static int32_t rlp_invoke(uint32_t address)
{
    void *args[8] = { 0 };
    unsigned int sizes[8] = { 0 };
    return procedure_at(address)(NULL, args, 0, sizes);
}

static int32_t rlp_invoke_args(MonoArray *a1, MonoArray *a2, MonoArray *a3, MonoArray *a4, MonoArray *a5, MonoArray *a6,
                              MonoArray *a7, MonoArray *a8, uint32_t address, MonoArray *generalArray, int32_t argCount, MonoArray *argSize)
{
    MonoArray *given[8] = { a1, a2, a3, a4, a5, a6, a7, a8 };
    void *args[8];
    for (int i = 0; i < 8; i++)
        args[i] = mono_array_addr(given[i], char, 0);
    return procedure_at(address)(mono_array_addr(generalArray, char, 0), args, (unsigned int)argCount,
                                 (unsigned int *)mono_array_addr(argSize, uint32_t, 0));
}

/* called by the loaded images: hands the data to the handler that InternalEvent keeps for id 5 */
void RLP_PostEvent(unsigned int data)
{
    MonoAssemblyName *stubsName = mono_assembly_name_new("Stubs");
    MonoAssembly *stubs = mono_assembly_loaded(stubsName);
    mono_assembly_name_free(stubsName);
    if (!stubs) return;
    MonoClass *internalEvent = mono_class_from_name(mono_assembly_get_image(stubs), "GHIElectronics.NETMF.System", "InternalEvent");
    MonoMethod *raise = mono_class_get_method_from_name(internalEvent, "Raise", 3);
    uint32_t id = 5, data1 = 0;
    void *params[3] = { &id, &data1, &data };
    mono_runtime_invoke(raise, NULL, params, NULL);
}

int main(int argc, char **argv)
{
    if (argc < 2)
    {
        fprintf(stderr, "usage: rlphost PROGRAM.exe [ARGUMENTS...]\n");
        return 2;
    }
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(argv[1]);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP::Enable", rlp_enable);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP::Unlock", rlp_unlock);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP::LoadELF", rlp_loadelf);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP::FindSymbol", rlp_findsymbol);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP::GetProcedureAddress_Helper", rlp_procedure_address);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP::InitializeZeroRegion", rlp_zero);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP/Procedure::Invoke_Helper(uint)", rlp_invoke);
    mono_add_internal_call("GHIElectronics.NETMF.Native.RLP/Procedure::Invoke_Helper", rlp_invoke_args);
    MonoAssembly *program = mono_domain_assembly_open(domain, argv[1]);
    if (!program)
    {
        fprintf(stderr, "rlphost: cannot open %s\n", argv[1]);
        return 2;
    }
    return mono_jit_exec(domain, program, argc - 1, argv + 1);
}
